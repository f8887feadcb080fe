using System;
using System.Collections.Generic;
using System.Linq;
using Z.Expressions;

/// <summary>
/// Validates the licences that CompilerManager holds and keeps the trial state. No key algorithm
/// ships with this source, so every registered key is refused; code that needs a licence runs only
/// while the trial does.
/// </summary>
internal static class LicenseGuard
{
    /// <summary>
    /// This release's trial end.
    /// </summary>
    private static readonly DateTime TrialDeadline = new DateTime(2026, 9, 1);

    /// <summary>
    /// Whether the last check found a valid licence or a running trial.
    /// </summary>
    internal static bool bqo;

    /// <summary>
    /// The trial deadline.
    /// </summary>
    internal static DateTime bqk = TrialDeadline;

    /// <summary>
    /// The length of the last licence key checked; a real key is longer.
    /// </summary>
    internal static int bqn;

    /// <summary>
    /// The licences refused so far, name to key.
    /// </summary>
    internal static Dictionary<string, string> bqi = new Dictionary<string, string>();

    /// <summary>
    /// The name of the last licence checked.
    /// </summary>
    internal static string bqm = "";

    /// <summary>
    /// The key of the last licence checked.
    /// </summary>
    internal static string bql = "";

    internal static bool EfClassicTarget { get; set; }

    /// <summary>
    /// Turns true when code first runs under the trial; no licence can be added after that.
    /// </summary>
    internal static bool IsTrialEnabled { get; private set; }

    internal static DateTime GetTrialDeadline()
    {
        return TrialDeadline;
    }

    internal static bool ValidateLicense(out string errorMessage)
    {
        var licenses = CompilerManager.Licenses.ToList();

        if (licenses.Count == 0)
        {
            errorMessage = "No license has been added. Please add a license with EvalManager.AddLicense(licenseName, licenseKey) or in your configuration file.";
            return false;
        }

        foreach (var license in licenses)
        {
            bqm = license.Item1;
            bql = license.Item2;
            bqn = license.Item2.Length;
            lock (bqi)
            {
                bqi[license.Item1] = license.Item2;
            }
        }

        errorMessage = "The license key for the license name '" + bqm + "' is not valid. Please check the license name and key provided.";
        return false;
    }

    internal static bool IsSupportPeriodValid()
    {
        return ValidateLicense(out _) || DateTime.Now < GetTrialDeadline();
    }

    /// <summary>
    /// Throws unless a licence validates or the trial runs.
    /// </summary>
    internal static bool IsLicenseValid()
    {
        bool isValid = ValidateLicense(out string errorMessage);
        bool isTrial = !isValid && DateTime.Now < GetTrialDeadline();
        bqo = isValid || isTrial;

        if (!bqo || LicenseChecker.IsExpired())
        {
            throw new Exception("Oops! " + errorMessage + " The trial period is expired: without a valid license, an expression over 50 characters cannot be evaluated. Please buy a product license or download the latest trial version.");
        }

        if (isTrial)
        {
            IsTrialEnabled = true;
        }

        return true;
    }

    /// <summary>
    /// The registered licences, once app settings and appsettings.json have been read.
    /// </summary>
    internal static List<Tuple<string, string>> GetLicenceKeys()
    {
        return CompilerManager.Licenses.ToList();
    }
}
