/*
 * Checks that a string resource lookup returns the stored text for a known key and the key itself
 * when no resource exists.
 */
using Framework.UI.Localization;
using Xunit;

namespace Tests
{
    public class FrameworkUITests
    {
        [Fact]
        public void LocalizedStringReadsTheResourceFileAndFallsBackToTheKey()
        {
            Assert.Equal("Would you like to continue?", LocalizedString.GetStringResource("WouldYouLikeToContinueQmark"));
            Assert.Equal("NoSuchKey", LocalizedString.GetStringResource("NoSuchKey"));
        }
    }
}
