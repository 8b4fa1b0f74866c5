/*
 * Validates single lines of installer output tagged DRADEZA_DIAGNOSTIC, DRADEZA_RESULT or
 * DRADEZA_EVENT, and checks byte arrays against a hex SHA-256 digest. Each reader checks the
 * prefix and a length cap first, then parses the JSON payload with JavaScriptSerializer. It then
 * checks every field it uses by type and pattern, and returns false on any mismatch or exception.
 * Readers hand back only rebuilt text or values from fixed sets, never the raw line.
 * ResultExplanation builds on TryReadResult and maps the rebuilt status to one of seven fixed
 * sentences, the same ones InstallerActivity.IsResultExplanation accepts.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
public static class BootstrapperContract {
    /// <summary>
    /// Holds the same sixteen names InstallerActivity.IsPhase accepts, so a phase let through here
    /// also passes RecordPhase's name check.
    /// </summary>
    private static readonly HashSet<string> AllowedPhases = new HashSet<string>(StringComparer.Ordinal) { "preflight", "standard_installer", "release_verify", "owner_approval", "system_promotion", "health_attestation", "complete", "preparing", "detection", "prepare_files", "enrollment", "installation", "account_activation", "rollback", "cleanup", "download" };

    public static bool TryReadDiagnostic(string line, out string safe) {
        safe = null;
        if (string.IsNullOrEmpty(line) || line.Length > 512 || !line.StartsWith("DRADEZA_DIAGNOSTIC ", StringComparison.Ordinal)) return false;
        try {
            var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(line.Substring("DRADEZA_DIAGNOSTIC ".Length));
            object source, sourceLine, errorType, hresult;
            // Exactly four keys are required, so an extra field rejects the line even when the
            // four expected ones are valid.
            if (d == null || d.Count != 4 || !d.TryGetValue("source", out source) || !d.TryGetValue("line", out sourceLine) || !d.TryGetValue("errorType", out errorType) || !d.TryGetValue("hresult", out hresult)) return false;
            var src = source as string; var type = errorType as string;
            // The numeric fields must arrive as int, so JSON integers too large for int or with
            // fractions fail here. The source must be a bare .ps1 file name, so paths with slashes
            // or spaces are refused, and hresult may be negative.
            if (src == null || type == null || !Regex.IsMatch(src, "^[A-Za-z0-9_-]{1,100}\\.ps1$") || !Regex.IsMatch(type, "^System\\.[A-Za-z0-9_.]{1,120}$") || !(sourceLine is int) || !(hresult is int)) return false;
            int lineNumber = (int)sourceLine; if (lineNumber < 1 || lineNumber > 1000000) return false;
            safe = "error_type=" + type + " hresult=" + ((int)hresult).ToString() + " source=" + src + " line=" + lineNumber.ToString(); return true;
        } catch { return false; }
    }
    public static bool TryReadResult(string line, out string safe) {
        safe = null;
        if (string.IsNullOrEmpty(line) || line.Length > 2048 || !line.StartsWith("DRADEZA_RESULT ", StringComparison.Ordinal)) return false;
        try {
            var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(line.Substring("DRADEZA_RESULT ".Length));
            object status, phase, reasons;
            // Unlike the diagnostic reader, this one tolerates extra keys and reads only these
            // three.
            if (d == null || !d.TryGetValue("status", out status) || !d.TryGetValue("phase", out phase) || !d.TryGetValue("reasonCodes", out reasons)) return false;
            var s = status as string; var p = phase as string;
            if (!IsResultCode(s) || !IsResultCode(p)) return false;
            var items = new List<string>();
            // The string test must come before the IEnumerable test, because a string is itself
            // enumerable. A non-string array item becomes null and fails IsResultCode below, and a
            // JSON null for reasonCodes gives an empty list.
            if (reasons is string) items.Add((string)reasons);
            else if (reasons is System.Collections.IEnumerable) foreach (object item in (System.Collections.IEnumerable)reasons) items.Add(item as string);
            else if (reasons != null) return false;
            if (items.Count > 8) return false;
            foreach (var item in items) if (!IsResultCode(item)) return false;
            // Example: status installed, phase complete, reasonCodes ["a","b"] give "result
            // status=installed phase=complete reasons=a,b"; an empty list prints "none".
            safe = "result status=" + s + " phase=" + p + " reasons=" + (items.Count == 0 ? "none" : string.Join(",", items.ToArray()));
            return true;
        } catch { return false; }
    }
    /// <summary>
    /// A code is 1 to 80 characters of lowercase letters, digits, underscores or hyphens, and it
    /// cannot start with an underscore or hyphen.
    /// </summary>
    private static bool IsResultCode(string value) { return value != null && Regex.IsMatch(value, "^[a-z0-9][a-z0-9_-]{0,79}$"); }
    public static bool VerifySha256(byte[] bytes, string expected) {
        // The expected digest must be exactly 64 hex characters in either case; the comparison
        // below also ignores case.
        if (bytes == null || expected == null || expected.Length != 64) return false;
        for (int i = 0; i < expected.Length; i++) if (!Uri.IsHexDigit(expected[i])) return false;
        using (var sha = System.Security.Cryptography.SHA256.Create()) {
            var actual = new System.Text.StringBuilder(64);
            foreach (byte value in sha.ComputeHash(bytes)) actual.Append(value.ToString("x2"));
            return string.Equals(actual.ToString(), expected, StringComparison.OrdinalIgnoreCase);
        }
    }
    public static bool TryReadPhaseEvent(string line, out string phase, out string state) {
        phase = null; state = null;
        if (string.IsNullOrEmpty(line) || line.Length > 512 || !line.StartsWith("DRADEZA_EVENT ", StringComparison.Ordinal)) return false;
        try {
            var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(line.Substring("DRADEZA_EVENT ".Length));
            object eventName, name, eventState;
            if (d == null || d.Count != 3 || !d.TryGetValue("event", out eventName) || !d.TryGetValue("name", out name) || !d.TryGetValue("state", out eventState)) return false;
            var e = eventName as string; phase = name as string; state = eventState as string;
            // Only events named phase with exactly three keys and the states started, passed or
            // failed are accepted here; the wider states and timeouts go through
            // TryReadActivityEvent.
            if (e == "phase" && AllowedPhases.Contains(phase ?? "") && (state == "started" || state == "passed" || state == "failed")) return true;
            phase = null; state = null; return false;
        } catch { phase = null; state = null; return false; }
    }
    public static bool TryReadActivityEvent(string line, out string phase, out string state, out int timeoutSeconds) {
        phase = null; state = null; timeoutSeconds = 0;
        if (string.IsNullOrEmpty(line) || line.Length > 512 || !line.StartsWith("DRADEZA_EVENT ", StringComparison.Ordinal)) return false;
        try {
            string payload = line.Substring("DRADEZA_EVENT ".Length);
            // Any backslash rejects the line, so no JSON escape can spell a key differently from
            // its raw text, which the key-count check below depends on.
            if (payload.IndexOf('\\') >= 0) return false;
            var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(payload);
            object eventName, name, eventState;
            // A fourth key passes this test, but the timeoutSeconds check below rejects any fourth
            // key with another name.
            if (d == null || (d.Count != 3 && d.Count != 4) || !d.TryGetValue("event", out eventName) || !d.TryGetValue("name", out name) || !d.TryGetValue("state", out eventState)) return false;
            // Independent reader: malformed or unexpected serializer duplicates are
            // rejected instead of trusting either value chosen by the parser.
            foreach (var key in d.Keys) if (Regex.Matches(payload, "\"" + key + "\"\\s*:").Count != 1) return false;
            if (eventName as string != "phase" || !AllowedPhases.Contains(name as string ?? "") || !InstallerActivity.IsState(eventState as string)) return false;
            object timeout;
            // timeoutSeconds must be an int from 1 to 3600; when it is absent, the output stays 0.
            if (d.Count == 4 && (!d.TryGetValue("timeoutSeconds", out timeout) || !(timeout is int) || (int)timeout < 1 || (int)timeout > 3600)) return false;
            phase = name as string; state = eventState as string;
            if (d.TryGetValue("timeoutSeconds", out timeout)) timeoutSeconds = (int)timeout;
            return true;
        } catch { return false; }
    }
    public static bool TryReadDownloadEvent(string line, out long bytes, out long total) {
        bytes = 0; total = -1;
        if (string.IsNullOrEmpty(line) || line.Length > 512 || !line.StartsWith("DRADEZA_EVENT ", StringComparison.Ordinal)) return false;
        try {
            string payload = line.Substring("DRADEZA_EVENT ".Length);
            if (payload.IndexOf('\\') >= 0) return false;
            var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(payload);
            object eventName, name, b, t;
            if (d == null || d.Count != 4 || !d.TryGetValue("event", out eventName) || !d.TryGetValue("name", out name) || !d.TryGetValue("bytes", out b) || !d.TryGetValue("totalBytes", out t) || eventName as string != "progress" || name as string != "download") return false;
            foreach (var key in d.Keys) if (Regex.Matches(payload, "\"" + key + "\"\\s*:").Count != 1) return false;
            // Counters deserialize as int or long depending on their size, and both are widened to
            // long.
            if (!(b is int) && !(b is long) || !(t is int) && !(t is long)) return false;
            // Example: bytes 500 with a total of 1000 or -1 passes, while bytes 1200 with a total
            // of 1000 fails, as does any total below -1.
            bytes = Convert.ToInt64(b); total = Convert.ToInt64(t); return bytes >= 0 && total >= -1 && (total < 0 || bytes <= total);
        } catch { return false; }
    }
    public static string ResultExplanation(string line) {
        string safe;
        if (!TryReadResult(line, out safe)) return null;
        // Each prefix ends with a space, so the whole status must match: "installed " does not
        // match a status such as installed-partial.
        if (safe.StartsWith("result status=installed ", StringComparison.Ordinal)) return "The installer reported success; waiting for process completion.";
        if (safe.StartsWith("result status=recovered ", StringComparison.Ordinal)) return "The previous installation was recovered.";
        if (safe.StartsWith("result status=rolled-back ", StringComparison.Ordinal)) return "Installation failed; the previous runtime was restored.";
        if (safe.StartsWith("result status=recovery-required ", StringComparison.Ordinal)) return "Recovery is required. Keep the retained installation evidence and inspect the technical log before retrying.";
        if (safe.StartsWith("result status=blocked ", StringComparison.Ordinal)) return "Setup was blocked by a prerequisite or a changed installation. Inspect the technical log before retrying.";
        if (safe.StartsWith("result status=unsupported ", StringComparison.Ordinal)) return "This installation operation is unsupported by the selected setup.";
        // Any other valid status falls back to this generic sentence.
        return "The installer returned a result that requires inspection.";
    }
}
