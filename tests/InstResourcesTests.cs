/*
 * Checks that ResourceStrings gives the same text by name, through ResourceManager and through its
 * property, including text with a placeholder.
 */
using InstResources;
using Xunit;

namespace Tests
{
    public class InstResourcesTests
    {
        [Fact]
        public void ResourceManagerAnswersNamesWithTheirTextDecoded()
        {
            Assert.Equal("Restart", ResourceStrings.ResourceManager.GetString("Action"));
            Assert.Equal("Restart", ResourceStrings.Action);
            Assert.Equal("[%1] request file does not contain <Requests> tag.", ResourceStrings.ResourceManager.GetString("BrokerFileMissingRequestsTag"));
        }
    }
}
