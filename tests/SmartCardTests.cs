/*
 * Runs the example as a separate process against a throwaway config directory and checks its text
 * replies to smart card requests. Each test calls Run, which makes a fresh directory, optionally
 * fills it with cards through smartcard.sh, starts the example there, sends the request lines,
 * presses the given key and returns the replies, with reply i answering line i. Replies are
 * checked by substring and regex against fields separated by "||".
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace CSharpInjection.Tests
{
    // The smart card requests typed into the example, each test on a certificate store of its own
    // that stubs/smartcard.sh fills with a CA-issued card and a self-signed one.
    public class SmartCardTests
    {
        const string AuthenticationError = "err: Authentication Error- Validation method returned a FALSE value, SmartCard not authenticated.||";

        // Runs the example on a new store (or none), pressing the key (xdotool's name) until it ends.
        static string[] Run(bool withCards, string key, params string[] lines)
        {
            // A GUID in "N" format names a new directory on every call, so no two runs share a
            // certificate store.
            string configHome = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(configHome);
            try
            {
                if (withCards)
                {
                    ProcessStartInfo start = new ProcessStartInfo("bash", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "smartcard.sh")) { UseShellExecute = false };
                    // Pointing XDG_CONFIG_HOME at this run's directory makes the script put its
                    // cards there, and a nonzero exit fails the test before the example starts.
                    start.EnvironmentVariables["XDG_CONFIG_HOME"] = configHome;
                    using (Process script = Process.Start(start))
                    {
                        script.WaitForExit();
                        Assert.Equal(0, script.ExitCode);
                    }
                }
                // When withCards is false, the example starts on an empty directory with no store,
                // which the last test relies on.
                using (RunningProgram example = RunningProgram.Example(configHome))
                {
                    example.Send(lines);
                    return example.Finish(key);
                }
            }
            finally
            {
                // This runs in finally, so the directory is removed recursively even when the
                // script check or the example throws.
                Directory.Delete(configHome, true);
            }
        }

        static void AssertCertificates(int expected, string result)
        {
            // Each listed certificate carries one "#CERTnum: " field, so the match count is the
            // number of certificates, and the whole reply is shown if the check fails.
            Assert.True(Regex.Matches(result, "#CERTnum: ").Count == expected, result);
        }

        [Fact]
        public void ValidatesTheCertificateAtAnIndex()
        {
            string[] results = Run(true, null, "GetSmartCardInfo_CS|3|<blank>", "GetSmartCardInfo_CS|1|<blank>");

            // The captured thumbprint lets the end of the reply be checked against the same
            // certificate, at position 0.
            string thumbprint = Regex.Match(results[0], @"\|\|Thumbprint: (\w+)\|\|").Groups[1].Value;
            Assert.StartsWith("AuthUser: " + Environment.UserName + "||#CERTnum: 0||", results[0]);
            Assert.Contains("SimpleName: Card User||", results[0]);
            Assert.EndsWith("||CACisValidated: True||ValidatedThumbprint: " + thumbprint + "||ValidatedPosition: 0||", results[0]);
            Assert.Equal("<blank>", results[1]);
        }

        [Fact]
        public void ValidatesTheCertificatePickedInTheDialog()
        {
            // Return accepts the pick dialog, while Escape dismisses it and yields the
            // authentication error.
            Assert.Contains("SimpleName: Card User||", Run(true, "Return", "GetSmartCardInfo_CS|0|<blank>")[0]);
            Assert.Equal(AuthenticationError, Run(true, "Escape", "GetSmartCardInfo_CS|0|<blank>")[0]);
        }

        [Fact]
        public void ListsTheCardsThatCaValidationAndCriteriaLeave()
        {
            string[] results = Run(true, "Return", "GetSmartCardInfo_CS|2|<blank>", "GetSmartCardInfo_CS|102|<blank>",
                                   "GetSmartCardInfo_CS|102|FindBySubjectName:Card User",
                                   "GetSmartCardInfo_CS|102|FindBySubjectName:Self Signed Card");

            // Index 2 lists two cards without the self-signed one, index 102 lists three with it,
            // and each subject-name criterion leaves two.
            AssertCertificates(2, results[0]);
            Assert.DoesNotContain("Self Signed Card", results[0]);
            Assert.Contains("CACisValidated: True", results[0]);
            AssertCertificates(3, results[1]);
            Assert.Contains("SimpleName: Self Signed Card||", results[1]);
            AssertCertificates(2, results[2]);
            Assert.DoesNotContain("Self Signed Card", results[2]);
            AssertCertificates(2, results[3]);
            Assert.Contains("SimpleName: Self Signed Card||", results[3]);
        }

        [Fact]
        public void RequestsThatCannotValidateGiveTheirError()
        {
            string[] results = Run(true, null, "GetSmartCardInfo_CS|105|<blank>", "GetSmartCardInfo_CS|-1|<blank>");

            // Index 105 fails validation, while -1 is out of range.
            Assert.Equal(new[] { AuthenticationError, "err: Authentication Request- request out-of-range.||" }, results);
        }

        [Fact]
        public void WithoutAStoreTheListingGivesTheStoreError()
        {
            Assert.Contains("Store My", Run(false, null, "GetSmartCardInfo_CS|1|<blank>")[0]);
        }
    }
}
