/*
 * Looks up the named class in the Installer.InstallTools assembly and picks a public method by
 * name and number of inputs. Each text is converted to its parameter's type, and instance methods
 * run on a new object made with the parameterless constructor. A bad class name, no matching
 * overload or a failing call throws rather than returning a code.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;

// Calls a public method of an Installer.InstallTools class with text arguments, as the installer does with a custom
// action, and prints the return value and any out value.
// Usage: InstallToolsExample <class> <method> [text arguments...]
internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("Usage: InstallToolsExample <class> <method> [text arguments...]");
            return 2;
        }
        // Passing true makes GetType throw when the class does not exist, instead of returning
        // null.
        var type = typeof(Installer.InstallTools.CommonClass).Assembly.GetType("Installer.InstallTools." + args[0], true);
        var texts = args.Skip(2).ToArray();
        var method = type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
            .Where(m => m.Name == args[1])
            .OrderBy(m => m.GetParameters().Any(p => p.IsDefined(typeof(ParamArrayAttribute))))
            .First(m =>
            {
                var inputs = m.GetParameters().Count(p => !p.IsOut);
                // Out parameters are not counted as inputs. For example, SetDBFolderPerms(out
                // string) matches zero texts, and M(string a, params string[] b) matches one or
                // more.
                return inputs == texts.Length || m.GetParameters().Last().IsDefined(typeof(ParamArrayAttribute)) && texts.Length >= inputs - 1;
            });
        var parameters = method.GetParameters();
        var values = new object[parameters.Length];
        var next = 0;
        for (var i = 0; i < parameters.Length; i++)
        {
            if (parameters[i].IsOut)
                continue;
            if (parameters[i].IsDefined(typeof(ParamArrayAttribute)))
                values[i] = texts.Skip(next).Cast<object>().ToArray();
            else
                values[i] = Convert.ChangeType(texts[next++], parameters[i].ParameterType, CultureInfo.InvariantCulture);
        }
        var target = method.IsStatic ? null : Activator.CreateInstance(type);
        // Invoke writes the out values back into values, and the loop below prints them from
        // there.
        var result = method.Invoke(target, values);
        Console.WriteLine("Return: " + (method.ReturnType == typeof(void) ? "(void)" : result ?? "(null)"));
        for (var i = 0; i < parameters.Length; i++)
            if (parameters[i].IsOut)
                Console.WriteLine("Out " + parameters[i].Name + ": " + values[i]);
        return 0;
    }
}
