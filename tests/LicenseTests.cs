/*
 * Calls `CompilerManager` and its helpers directly to check how licence names and keys are
 * validated and stored, that the trial is over, and how a licence pair is found in JSON. The tests
 * share the manager's static licence list, so a pair stored by one test stays there for the rest
 * of the process.
 */
using System;
using Xunit;
using Z.Expressions.Compiler;

namespace Z.Expressions.Tests
{
    public class LicenseTests
    {
        [Fact]
        public void AddLicense_RefusesPlaceholdersAndEmptyValues()
        {
            // Placeholders and empty values are refused with messages of their own.
            Assert.StartsWith("The License name cannot be the placeholder", Assert.Throws<Exception>(() => CompilerManager.AddLicense("[licenseName]", "abc")).Message);
            Assert.StartsWith("The License key cannot be the placeholder", Assert.Throws<Exception>(() => CompilerManager.AddLicense("abc", "LicenseKey")).Message);
            Assert.Equal("The License Name cannot be null or empty.", Assert.Throws<Exception>(() => CompilerManager.AddLicense("", "abc")).Message);
            Assert.Equal("The License Key cannot be null or empty.", Assert.Throws<Exception>(() => CompilerManager.AddLicense("abc", null)).Message);
        }

        [Fact]
        public void AddLicense_StoresTrimmedPairOnce_ThenRefusesAsTheTrialHasEnded()
        {
            // Surrounding spaces are trimmed before storing; the add still throws because the
            // trial has ended.
            var first = Assert.Throws<Exception>(() => CompilerManager.AddLicense(" Company ", " KEY-1 "));
            Assert.StartsWith("The support or trial period is expired.", first.Message);
            Assert.Throws<Exception>(() => CompilerManager.AddLicense("Company", "KEY-1"));

            // Both calls together leave exactly one entry for the trimmed pair.
            Assert.Single(CompilerManager.Licenses, l => l.Item1 == "Company" && l.Item2 == "KEY-1");
            Assert.True(CompilerManager.IsLicenseAdded());
            Assert.False(CompilerManager.IsTrialMode());
            Assert.False(CompilerManager.ValidateLicense(out var message));
            Assert.Contains("is not valid", message);
        }

        [Fact]
        public void Trial_HasEnded()
        {
            Assert.True(CompilerManager.IsTrialExpired());
            // With the trial over, the guard reports that the trial is disabled, and validating
            // throws.
            Assert.False(LicenseGuard.IsTrialEnabled);
            Assert.Throws<Exception>(() => LicenseGuard.IsLicenseValid());
        }

        [Fact]
        public void GetJsonLicenseValueOfSection_ReadsTheNamedSection()
        {
            // Half has only a name, so its lookup gives null, like a missing section.
            var json = "{ \"Other\": { \"LicenseName\": \"x\", \"LicenseKey\": \"y\" }, \"Z_Expressions_Eval\": { \"LicenseName\": \"Name\", \"LicenseKey\": \"Key\" }, \"Half\": { \"LicenseName\": \"Name\" } }";

            var license = PublicInternalHelper.GetJsonLicenseValueOfSection(json, "Z_Expressions_Eval");

            Assert.Equal(Tuple.Create("Name", "Key"), license);
            Assert.Null(PublicInternalHelper.GetJsonLicenseValueOfSection(json, "Missing"));
            Assert.Null(PublicInternalHelper.GetJsonLicenseValueOfSection(json, "Half"));
        }
    }
}
