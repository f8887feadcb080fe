/*
 * Collects license name and key pairs when the type is initialized and exposes static checks over
 * them. The static constructor first reads application settings, where each of five prefixes is
 * tried in underscore, dash and dot spellings. It then reads appsettings.json from the working
 * directory through Tokenizer and TokenSearch. Every pair goes through AddLicense, which rejects
 * placeholders and empty values, stores each trimmed pair once in the shared Licenses bag, and
 * then asks LicenseGuard whether the support period is valid. The static constructor runs before
 * any member is used, so configured licenses are already stored when IsLicenseAdded, IsTrialMode
 * or ValidateLicense is called.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Configuration;
using Z.Expressions.CodeAnalysis.CSharp;

namespace Z.Expressions
{
    [ComVisible(false)]
    public class CompilerManager
    {
        public const string ZzzExpandoPrefix = "zzzexpando;";
        public const string ZzzLinqDictionaryPrefix = "zzzlinqdictzzz_";
        public const string ZzzLinqDictionaryKeyPrefix = "zzzlinqdictkeyzzz_";
        public static string InternalZInfo = "";
        /// <summary>
        /// Shared store of trimmed name and key pairs; only AddLicense writes to it, and its count
        /// alone decides IsLicenseAdded.
        /// </summary>
        internal static readonly ConcurrentBag<Tuple<string, string>> Licenses;

        static CompilerManager()
        {
            Licenses = new ConcurrentBag<Tuple<string, string>>();

            #region AppSettings

            // Reading one setting inside try tests whether configuration can be read at all; if
            // that read throws, the whole application-settings section is skipped rather than
            // failing type initialization.
            var hasConfigurationManager = true;

            try
            {
                _ = ConfigurationManager.AppSettings["Z_Expressions_Eval_LicenseName"];
            }
            catch
            {
                hasConfigurationManager = false;
            }

            if (hasConfigurationManager)
            {
                #region Underscore License Name
                // A pair is added only when both its name and key settings are non-empty; a name
                // without a key is ignored silently. AddLicense is called outside any try here, so
                // an exception it throws escapes the static constructor and the type fails to
                // initialize.
                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z_Expressions_Eval_LicenseName"]))
                {
                    if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z_Expressions_Eval_LicenseKey"]))
                    {
                        CompilerManager.AddLicense(ConfigurationManager.AppSettings["Z_Expressions_Eval_LicenseName"], ConfigurationManager.AppSettings["Z_Expressions_Eval_LicenseKey"]);
                    }
                }
                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z_BulkOperations_LicenseName"]))
                {
                    if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z_BulkOperations_LicenseKey"]))
                    {
                        CompilerManager.AddLicense(ConfigurationManager.AppSettings["Z_BulkOperations_LicenseName"], ConfigurationManager.AppSettings["Z_BulkOperations_LicenseKey"]);
                    }
                }
                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z_EntityFramework_Extensions_LicenseName"]))
                {
                    if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z_EntityFramework_Extensions_LicenseKey"]))
                    {
                        CompilerManager.AddLicense(ConfigurationManager.AppSettings["Z_EntityFramework_Extensions_LicenseName"], ConfigurationManager.AppSettings["Z_EntityFramework_Extensions_LicenseKey"]);
                    }
                }
                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z_Dapper_Plus_LicenseName"]))
                {
                    if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z_Dapper_Plus_LicenseKey"]))
                    {
                        CompilerManager.AddLicense(ConfigurationManager.AppSettings["Z_Dapper_Plus_LicenseName"], ConfigurationManager.AppSettings["Z_Dapper_Plus_LicenseKey"]);
                    }
                }
                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z_LinqToSql_Plus_LicenseName"]))
                {
                    if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z_LinqToSql_Plus_LicenseKey"]))
                    {
                        CompilerManager.AddLicense(ConfigurationManager.AppSettings["Z_LinqToSql_Plus_LicenseName"], ConfigurationManager.AppSettings["Z_LinqToSql_Plus_LicenseKey"]);
                    }
                }
                #endregion

                #region Dash License Name
                // Dash spellings of the same five prefixes. A pair given under several spellings
                // reaches AddLicense once per spelling but is stored once, because AddLicense
                // skips exact duplicates.
                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z-Expressions-Eval-LicenseName"]))
                {
                    if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z-Expressions-Eval-LicenseKey"]))
                    {
                        CompilerManager.AddLicense(ConfigurationManager.AppSettings["Z-Expressions-Eval-LicenseName"], ConfigurationManager.AppSettings["Z-Expressions-Eval-LicenseKey"]);
                    }
                }
                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z-BulkOperations-LicenseName"]))
                {
                    if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z-BulkOperations-LicenseKey"]))
                    {
                        CompilerManager.AddLicense(ConfigurationManager.AppSettings["Z-BulkOperations-LicenseName"], ConfigurationManager.AppSettings["Z-BulkOperations-LicenseKey"]);
                    }
                }
                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z-EntityFramework-Extensions-LicenseName"]))
                {
                    if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z-EntityFramework-Extensions-LicenseKey"]))
                    {
                        CompilerManager.AddLicense(ConfigurationManager.AppSettings["Z-EntityFramework-Extensions-LicenseName"], ConfigurationManager.AppSettings["Z-EntityFramework-Extensions-LicenseKey"]);
                    }
                }
                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z-Dapper-Plus-LicenseName"]))
                {
                    if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z-Dapper-Plus-LicenseKey"]))
                    {
                        CompilerManager.AddLicense(ConfigurationManager.AppSettings["Z-Dapper-Plus-LicenseName"], ConfigurationManager.AppSettings["Z-Dapper-Plus-LicenseKey"]);
                    }
                }
                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z-LinqToSql-Plus-LicenseName"]))
                {
                    if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z-LinqToSql-Plus-LicenseKey"]))
                    {
                        CompilerManager.AddLicense(ConfigurationManager.AppSettings["Z-LinqToSql-Plus-LicenseName"], ConfigurationManager.AppSettings["Z-LinqToSql-Plus-LicenseKey"]);
                    }
                }
                #endregion

                #region Dot License Name
                // Dot spellings are checked last, so when a pair appears under several spellings
                // the underscore one is stored first.
                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z.Expressions.Eval.LicenseName"]))
                {
                    if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z.Expressions.Eval.LicenseKey"]))
                    {
                        CompilerManager.AddLicense(ConfigurationManager.AppSettings["Z.Expressions.Eval.LicenseName"], ConfigurationManager.AppSettings["Z.Expressions.Eval.LicenseKey"]);
                    }
                }
                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z.BulkOperations.LicenseName"]))
                {
                    if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z.BulkOperations.LicenseKey"]))
                    {
                        CompilerManager.AddLicense(ConfigurationManager.AppSettings["Z.BulkOperations.LicenseName"], ConfigurationManager.AppSettings["Z.BulkOperations.LicenseKey"]);
                    }
                }
                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z.EntityFramework.Extensions.LicenseName"]))
                {
                    if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z.EntityFramework.Extensions.LicenseKey"]))
                    {
                        CompilerManager.AddLicense(ConfigurationManager.AppSettings["Z.EntityFramework.Extensions.LicenseName"], ConfigurationManager.AppSettings["Z.EntityFramework.Extensions.LicenseKey"]);
                    }
                }
                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z.Dapper.Plus.LicenseName"]))
                {
                    if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z.Dapper.Plus.LicenseKey"]))
                    {
                        CompilerManager.AddLicense(ConfigurationManager.AppSettings["Z.Dapper.Plus.LicenseName"], ConfigurationManager.AppSettings["Z.Dapper.Plus.LicenseKey"]);
                    }
                }
                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z.LinqToSql.Plus.LicenseName"]))
                {
                    if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z.LinqToSql.Plus.LicenseKey"]))
                    {
                        CompilerManager.AddLicense(ConfigurationManager.AppSettings["Z.LinqToSql.Plus.LicenseName"], ConfigurationManager.AppSettings["Z.LinqToSql.Plus.LicenseKey"]);
                    }
                }
                #endregion
            }

            #endregion

            #region appsettings.json file

            // Pairs from the JSON file are gathered here and added only after the try block, so an
            // exception from AddLicense for them is not caught and swallowed by the catch below.
            var trialEnabled = new List<Tuple<string, string>>();
            var disableAppSettings = "QuaroRix_DisableLicenseFromJson";
            try
            {
                // The path is built from the process working directory, which can differ from the
                // application's base directory; a missing file leaves the list empty.
                var filePath = Directory.GetCurrentDirectory() + "/appsettings.json";
                if (File.Exists(filePath))
                {
                    var text = File.ReadAllText(filePath);
                    if (!string.IsNullOrEmpty(text))
                    {
                        // The disable key is matched case-insensitively anywhere in the raw text,
                        // even inside a value. Finding it returns from the static constructor, so
                        // no JSON pair is added, while pairs from application settings stay
                        // stored.
                        if (text.ToLowerInvariant().Contains(disableAppSettings.ToLowerInvariant()))
                        {
                            return;
                        }

                        // A null or empty token list skips all lookups.
                        var tokens = Tokenizer.Tokenize(text);
                        if (tokens != null && tokens.Count > 0)
                        {
                            #region Underscore License Name

                            // Each prefix is searched separately, so a file holding two prefixes
                            // adds two pairs, in the order of these calls.
                            FillLicenses(tokens, "Z_Expressions_Eval", trialEnabled);
                            FillLicenses(tokens, "Z_BulkOperations", trialEnabled);
                            FillLicenses(tokens, "Z_EntityFramework_Extensions", trialEnabled);
                            FillLicenses(tokens, "Z_Dapper_Plus", trialEnabled);
                            FillLicenses(tokens, "Z_LinqToSql_Plus", trialEnabled);

                            #endregion

                            #region Dash License Name

                            FillLicenses(tokens, "Z-Expressions-Eval", trialEnabled);
                            FillLicenses(tokens, "Z-BulkOperations", trialEnabled);
                            FillLicenses(tokens, "Z-EntityFramework-Extensions", trialEnabled);
                            FillLicenses(tokens, "Z-Dapper-Plus", trialEnabled);
                            FillLicenses(tokens, "Z-LinqToSql-Plus", trialEnabled);


                            #endregion

                            #region Dot License Name

                            FillLicenses(tokens, "Z.Expressions.Eval", trialEnabled);
                            FillLicenses(tokens, "Z.BulkOperations", trialEnabled);
                            FillLicenses(tokens, "Z.EntityFramework.Extensions", trialEnabled);
                            FillLicenses(tokens, "Z.Dapper.Plus", trialEnabled);
                            FillLicenses(tokens, "Z.LinqToSql.Plus", trialEnabled);

                            #endregion
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only a failure whose message starts with the unsupported-character text is
                // turned into a new exception with guidance. Any other error is ignored, and pairs
                // gathered before it are still added below.
                if (ex.Message != null)
                {
                    if (ex.Message.StartsWith("Unsupported character"))
                    {
                        throw new Exception("Oops! The `appsettings.json` file Oops! The `appsettings.json` contains unknown characters. You can disable the Vendor Labs validation from the json file by adding anywhere the following key/value: \"" + disableAppSettings + "\" : \"1\". Please report the issue with a copy of your json file to our support team: support@vendorlabs.example");
                    }
                }
            }

            // Both values are checked again for emptiness because FillLicenses filters out only
            // nulls; an empty name or key would otherwise make AddLicense throw out of the static
            // constructor.
            trialEnabled.ForEach(d =>
            {
                if (!string.IsNullOrEmpty(d.Item1))
                {
                    if (!string.IsNullOrEmpty(d.Item2))
                    {
                        CompilerManager.AddLicense(d.Item1, d.Item2);
                    }
                }
            });

            #endregion
        }

        public static bool IsCommunity { get; set; }

        /// <summary>
        /// Sets a flag on LicenseGuard; nothing here clears it again.
        /// </summary>
        public static void LoadEntityFrameworkClassicConfiguration()
        {
            LicenseGuard.EfClassicTarget = true;
        }

        /// <summary>
        /// Same check as the overload below, with the error message discarded.
        /// </summary>
        public static bool ValidateLicense()
        {
            return LicenseGuard.ValidateLicense(out _);
        }

        public static bool ValidateLicense(out string errorMessage)
        {
            return LicenseGuard.ValidateLicense(out errorMessage);
        }

        /// <summary>
        /// True only while no license is stored and the trial deadline has not been reached. For
        /// example, with no license and the current time before the deadline it returns true; once
        /// any pair is stored it returns false whatever the date.
        /// </summary>
        public static bool IsTrialMode()
        {
            return !IsLicenseAdded() && !IsTrialExpired();
        }

        public static bool IsTrialExpired()
        {
            // Compares local time using >=, so the trial counts as expired from the deadline
            // instant itself.
            return DateTime.Now >= LicenseGuard.GetTrialDeadline();
        }

        public static bool IsLicenseAdded()
        {
            // Counts stored pairs only; a pair that later fails ValidateLicense still counts as
            // added.
            return Licenses.Count > 0;
        }

        /// <summary>
        /// The checks run in a fixed order. An enabled trial blocks any addition; then placeholder
        /// texts for name and key are rejected case-insensitively; then null or empty values are
        /// rejected. The duplicate test and the stored pair both use trimmed values, so ' A ' and
        /// 'A' count as the same name. The support-period check runs after storing, so when it
        /// throws the pair stays in Licenses and IsLicenseAdded already returns true.
        /// </summary>
        public static void AddLicense(string licenseName, string licenseKey)
        {
            if(LicenseGuard.IsTrialEnabled)
            {
                throw new Exception("The trial is enabled, a license cannot be added once the trial is enabled. For more information, contact us: support@vendorlabs.example");
            }

            // string.Equals accepts null, so the placeholder checks can come before the null
            // checks without throwing.
            if (string.Equals(licenseName, "licensename", StringComparison.OrdinalIgnoreCase) || string.Equals(licenseName, "[licensename]", StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("The License name cannot be the placeholder '[licenseName]. Make sure to use the license name provided.");
            }

            if (string.Equals(licenseKey, "licensekey", StringComparison.OrdinalIgnoreCase) || string.Equals(licenseKey, "[licensekey]", StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("The License key cannot be the placeholder '[licenseKey]. Make sure to use the license key provided.");
            }

            if (string.IsNullOrEmpty(licenseName))
            {
                throw new Exception("The License Name cannot be null or empty.");
            }

            if (string.IsNullOrEmpty(licenseKey))
            {
                throw new Exception("The License Key cannot be null or empty.");
            }

            // ToList takes a snapshot of the concurrent bag so the existence test can use
            // List.Exists. The comparison is exact and case-sensitive on the trimmed values.
            if (!Licenses.ToList().Exists(_ => _.Item1 == licenseName.Trim() && _.Item2 == licenseKey.Trim()))
            {
                Licenses.Add(new Tuple<string, string>(licenseName.Trim(), licenseKey.Trim()));
            }

            if (!LicenseGuard.IsSupportPeriodValid())
            {
                throw new Exception("The support or trial period is expired. Please buy a product license or go to 'https://downloads.vendorlabs.example/Eval-Expression.NET' and download the latest trial version.");
            }
        }

        /// <summary>
        /// Looks up the tokens for one prefix and, when the lookup returns non-null, reads the
        /// LicenseKey and LicenseName string values from them. A pair is queued only when both
        /// values are found. Nothing is stored in Licenses here; validation happens in the caller's
        /// later AddLicense pass.
        /// </summary>
        private static void FillLicenses(List<TokenInfo> tokens, string prefixLicenseName, List<Tuple<string, string>> trialEnabled)
        {
            var licenseTokens = TokenSearch.ExtractBracedTokens(tokens, prefixLicenseName);

            if (licenseTokens != null)
            {
                var licenseKey = TokenSearch.FindStringValue(licenseTokens, "LicenseKey");
                var licenseName = TokenSearch.FindStringValue(licenseTokens, "LicenseName");

                if (licenseName != null)
                {
                    if (licenseKey != null)
                    {
                        trialEnabled.Add(new Tuple<string, string>(licenseName, licenseKey));
                    }
                }
            }
        }
    }
}
