/*
 * Defines the shared result codes that operations report when they finish, from success and
 * cancellation through general errors to communication, Modbus, ION and SSH failures.
 */
namespace WelriNix
{
    public enum CompletionStatus
    {
        /// <summary>
        /// Okay is zero, so an unset CompletionStatus field, or the integer 0 cast to this type,
        /// reads as success.
        /// </summary>
        Okay = 0,
        None = 1,
        Unknown = 2,
        Disposing = 3,
        InProgress = 4,
        NotAvailable = 5,
        Uncertain = 6,
        PartialResult = 7,
        Warning = 8,
        Canceled = 9,
        ErrorDeviceSpecific = 10,
        ErrorDevice = 11,
        ErrorDriver = 12,
        ErrorSystemInternal = 13,
        ErrorInvalidRequestArguments = 14,
        ErrorNotImplemented = 15,
        ErrorDeviceMisconfigured = 16,
        ErrorFileDoesNotExist = 17,
        ErrorDirectoryDoesNotExist = 18,
        ErrorTargetInvalid = 19,
        ErrorSourceDirectoryDoesNotExist = 20,
        ErrorFileAlreadyExists = 21,
        ErrorGeneric = 22,
        ErrorFailed = 23,
        ErrorCannotLogOn = 24,
        /// <summary>
        /// Values are grouped in numeric bands with gaps: 25 to 30 have no member, and each later
        /// family starts a new band. Casting an integer with no member yields an unnamed value, not
        /// an error.
        /// </summary>
        CommStatusResponseTimeout = 31,
        CommStatusResponseBadPacket = 32,
        CommStatusResponseSiteNotConnected = 33,
        CommStatusResponseSiteNotResponding = 34,
        CommStatusResponseNone = 35,
        CommCannotConnect = 36,
        ModbusExceptionIllegalFunction = 51,
        ModbusExceptionIllegalDataAddress = 52,
        ModbusExceptionIllegalDataValue = 53,
        ModbusExceptionSlaveDeviceFailure = 54,
        ModbusExceptionAcknowledge = 55,
        ModbusExceptionSlaveDeviceBusy = 56,
        ModbusExceptionNegativeAcknowledge = 57,
        ModbusExceptionMemoryParityError = 58,
        ModbusExceptionGatewayPathUnavailable = 60,
        ModbusExceptionGatewayTargetDeviceFailedToRespond = 61,
        ModbusExceptionUnknown = 62,
        ModbusResponseFunctionMismatch = 63,
        ModbusResponseUnexpectedLength = 64,
        ModbusResponseInvalid = 65,
        /// <summary>
        /// This band skips 132, so its numbers are not contiguous.
        /// </summary>
        IONExceptionUnderflow = 129,
        IONExceptionOverflow = 130,
        IONExceptionNotValid = 131,
        IONExceptionNotSupported = 133,
        IONExceptionNotAvailable = 134,
        IONExceptionInvalidMethod = 135,
        IONExceptionLossOfPrecision = 136,
        IONExceptionInternalError = 137,
        IONExceptionDoesNotExist = 138,
        IONExceptionHardwareLockout = 139,
        IONExceptionInvalidPassword = 140,
        IONExceptionInformation = 141,
        IONExceptionWarning = 142,
        IONExceptionSourceOffline = 143,
        ErrorSshGeneric = 192,
        ErrorSshServerCapabilities = 193,
        ErrorSshProxyConnection = 194,
        ErrorSshSecureCopy = 195,
        ErrorSshPathNotFound = 196,
        ErrorSshPermissionDenied = 197,
        ErrorSshAuthentication = 198,
        ErrorSshConnection = 199,
        ErrorSshOperationTimeout = 200,
        ErrorSshPassphraseNullOrEmpty = 201,
        /// <summary>
        /// ExceptionGeneric sits above every other member.
        /// </summary>
        ExceptionGeneric = 256
    }
}
