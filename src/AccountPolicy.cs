/*
 * Decides whether an address may be shown as an account page. It must parse as an absolute https
 * URL on one fixed host at the default port, with no user info, no backslash and at most a bare
 * "#" fragment. Its path, with one trailing slash removed, must be in Routes.
 */
using System;
using System.Collections.Generic;

namespace Circle {
    internal static class AccountPolicy {
        internal const string Login = "https://cp.weltarel.net/login";

        // Permit only WeltaRel-controlled account routes.
        public static bool Allowed(string address) {
            Uri uri;
            if (!Uri.TryCreate(address, UriKind.Absolute, out uri) || uri.Scheme != "https"
                || !uri.IsDefaultPort || uri.Host != "cp.weltarel.net" || uri.UserInfo != ""
                || address.Contains("\\") || uri.Fragment.Length > 1) return false;
            string path = uri.AbsolutePath;
            // The root "/" has length 1 and is kept, so "/login/" matches "/login" while "/" still
            // matches itself.
            if (path.Length > 1 && path.EndsWith("/", StringComparison.Ordinal)) path = path.Substring(0, path.Length - 1);
            if (!Routes.Contains(path)) return false;
            // A query string is accepted only on the sign-in and verification routes named here,
            // or on any listed route when it starts with "?pmtry=".
            return uri.Query == "" || path == "/cookies.html" || path == "/login" || path == "/auth"
                || path == "/check.php" || path == "/verify" || path == "/2fa"
                || uri.Query.StartsWith("?pmtry=", StringComparison.Ordinal);
        }

        private static readonly HashSet<string> Routes = new HashSet<string>(StringComparer.Ordinal) {
            "/", "/login", "/auth", "/login.php", "/check.php", "/cookies.html", "/2fa", "/verify",
            "/index.php", "/profile", "/account", "/home", "/dashboard", "/logout"
        };
    }
}
