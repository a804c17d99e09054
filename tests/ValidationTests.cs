/*
 * Tests check MaserCore's input checks and its registry value encryption, each as a set of
 * accepted and rejected examples.
 */
using RalvaRex;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class ValidationTests
    {
        readonly MaserCore _core = new MaserCore();

        [Fact]
        public void UserNameTakesOneTo21LettersOrDigits()
        {
            Assert.True(_core.validateSCCMUserName("admin10"));
            // Twenty-one letters is the longest name accepted, while 22, a dot or an empty string
            // is rejected.
            Assert.True(_core.validateSCCMUserName(new string('a', 21)));
            Assert.False(_core.validateSCCMUserName(new string('a', 22)));
            Assert.False(_core.validateSCCMUserName("ad.min"));
            Assert.False(_core.validateSCCMUserName(""));
        }

        [Fact]
        public void SiteCredentialsNeedDomainUserWithoutSpacesAndMatchingPasswords()
        {
            // The trailing null is accepted. A space inside the name is reported as a
            // non-printable character.
            Assert.Equal("", _core.ValidateSCCMniDRACInput("CORP\\admin\0", "pw", "pw", true));
            Assert.Contains("non-printable", _core.ValidateSCCMniDRACInput("CORP\\ad min", "pw", "pw", true));
            Assert.Contains("'Domain\\Username'", _core.ValidateSCCMniDRACInput("admin", "pw", "pw", true));
            Assert.Contains("do not match", _core.ValidateSCCMniDRACInput("CORP\\admin", "pw", "PW", true));
        }

        [Fact]
        public void IdracCredentialsCheckMailFormatOrPasswords()
        {
            // For iDRAC input, a user in mail form skips the password match ("pw" against "other"
            // passes). A user without '@' has its passwords compared instead.
            Assert.Equal("", _core.ValidateSCCMniDRACInput("user@corp.com", "pw", "other", false));
            Assert.Contains("'user@domain.com'", _core.ValidateSCCMniDRACInput("user@corp", "pw", "pw", false));
            Assert.Equal("", _core.ValidateSCCMniDRACInput("idracadmin", "pw", "pw", false));
            Assert.Contains("do not match", _core.ValidateSCCMniDRACInput("idracadmin", "pw", "pw2", false));
        }

        [Fact]
        public void NonPrintableCheckAppliesUserAndPasswordRules()
        {
            Assert.Equal("", _core.DLCDLLcontainsNonPrintableChars("root", true));
            // A 17-character user is rejected unless it carries an @domain part. The user and
            // password messages differ only in spacing, so each assertion matches its own exact
            // text.
            Assert.Contains("less if you are specifying a local iDRAC user. Password", _core.DLCDLLcontainsNonPrintableChars(new string('u', 17), true));
            Assert.Equal("", _core.DLCDLLcontainsNonPrintableChars(new string('u', 17) + "@corp.com", true));
            Assert.Contains("must not contain /,", _core.DLCDLLcontainsNonPrintableChars("corp/user", true));
            Assert.Contains("must not contain  /,", _core.DLCDLLcontainsNonPrintableChars("us*er@corp.com", true));
            // For passwords, a trailing null is accepted, while a tab or a length of 21 is
            // rejected.
            Assert.Equal("", _core.DLCDLLcontainsNonPrintableChars("secret\0", false));
            Assert.Contains("less  if you are specifying", _core.DLCDLLcontainsNonPrintableChars("sec\tret", false));
            Assert.Contains("less  if you are specifying", _core.DLCDLLcontainsNonPrintableChars(new string('p', 21), false));
        }

        [Fact]
        public void RegistryValuesDecryptToWhatWasEncrypted()
        {
            var cipher = _core.setRegValues("secret\0");
            Assert.NotEqual("secret", cipher);
            // Decryption returns the text without the trailing null that was passed to
            // setRegValues.
            Assert.Equal("secret", _core.DecryptRegValues(cipher));
            // A Base64 string that setRegValues did not produce decrypts to an empty string.
            Assert.Equal("", _core.DecryptRegValues("bm90IHByb3RlY3RlZA=="));
        }
    }
}
