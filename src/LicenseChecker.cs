/*
 * Returns true when LicenseGuard.bqo is false and any one of four checks on LicenseGuard values
 * holds; otherwise returns false.
 */
using System;
internal class LicenseChecker {
    public static bool IsExpired() {
        string value = null;
        if (!LicenseGuard.bqo) {
            DateTime expirationDate = LicenseGuard.bqk;
            if (expirationDate.Year == 2099) {
                return true;
            }
            if (expirationDate.Year < 2014) {
                return true;
            }
            if (LicenseGuard.bqn < 100) {
                return true;
            }
            // Equals runs only when TryGetValue finds key bqm, so value is never null there; the
            // comparison with bql ignores case.
            if (LicenseGuard.bqi.TryGetValue(LicenseGuard.bqm, out value)
                && value.Equals(LicenseGuard.bql, StringComparison.OrdinalIgnoreCase)) {
                return true;
            }
        }
        return false;
    }
}
