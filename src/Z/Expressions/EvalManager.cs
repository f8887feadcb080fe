using System.Linq.Expressions;
using System.Runtime.Caching;
using System.Runtime.InteropServices;

namespace Z.Expressions {
    #region EvalManager

    /// <summary>
    /// The evaluator manager.
    /// </summary>
    [ComVisible(false)]
    public class EvalManager {
        /// <summary>
        /// Both defaults are assigned before any static member is used, so the string extensions in
        /// Extensions1 always find a context and a cache unless a caller later sets them to null.
        /// </summary>
        static EvalManager() {
            Cache = MemoryCache.Default;
            DefaultContext = new EvalContext();
        }

        /// <summary>
        /// The default cache.
        /// </summary>
        public static ObjectCache Cache { get; set; }

        /// <summary>
        /// Default context.
        /// </summary>
        public static EvalContext DefaultContext { get; set; }

        /// <summary>
        /// Add a license.
        /// </summary>
        /// <param name="licenseName">The license name.</param>
        /// <param name="licenseKey">The license key</param>
        public static void AddLicense(string licenseName, string licenseKey) {
            CompilerManager.AddLicense(licenseName, licenseKey);
        }

        /// <summary>
        /// Returns true if it is running in trial mode.
        /// </summary>
        public static bool IsTrialMode() {
            return CompilerManager.IsTrialMode();
        }

        /// <summary>
        /// Returns true if the trial is expired.
        /// </summary>
        public static bool IsTrialExpired() {
            return CompilerManager.IsTrialExpired();
        }

        /// <summary>
        /// Returns true if the license is added.
        /// </summary>
        public static bool IsLicenseAdded() {
            return CompilerManager.IsLicenseAdded();
        }

        /// <summary>
        /// Returns true if the license is valid.
        /// </summary>
        public static bool ValidateLicense() {
            return CompilerManager.ValidateLicense();
        }

        /// <summary>
        /// Returns true if the license is valid.
        /// </summary>
        public static bool ValidateLicense(out string errorMessage) {
            return CompilerManager.ValidateLicense(out errorMessage);
        }

        /// <summary>
        /// Returns true if is Community.
        /// </summary>
        public static bool IsCommunity {
            get { return CompilerManager.IsCommunity; }
            set { CompilerManager.IsCommunity = value; }
        }
    }

    #endregion
}

namespace Z.Expressions {
    #region ExceptionMessage

    [ComVisible(false)]
    public class ExceptionMessage {
        /// <summary>
        /// Format string with one placeholder for the alias, meant for string.Format.
        /// </summary>
        public const string UnexpectedAliasRegistered = "The alias: '{0}' is already registered.";

        /// <summary>
        /// Despite the name, the only shown effect is a call to
        /// CompilerManager.LoadEntityFrameworkClassicConfiguration; nothing is thrown in this body.
        /// </summary>
        public static void ThrowLicenseException() {
            CompilerManager.LoadEntityFrameworkClassicConfiguration();
        }
    }

    #endregion
}
