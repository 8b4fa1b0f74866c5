/*
 * Checks the parsers that turn the installer's tagged JSON lines into values. Diagnostics and
 * results are accepted only when every field validates, and they are then rebuilt as fixed
 * key=value text. Phase, activity and download events are refused for unknown names, states or
 * keys, for escapes and for duplicates, and the hash check compares hex digests. Each test pairs
 * an accepted line with lines that each break one rule.
 */
using System.Text;
using Xunit;

public class BootstrapperContractTests {
    [Fact]
    public void DiagnosticIsRebuiltFromValidatedFieldsOnly() {
        string safe;
        Assert.True(BootstrapperContract.TryReadDiagnostic("DRADEZA_DIAGNOSTIC {\"source\":\"Install-DradeZa.ps1\",\"line\":42,\"errorType\":\"System.IO.IOException\",\"hresult\":-5}", out safe));
        // The text is rebuilt in a fixed order (error type, hresult, source, line), not the JSON
        // order.
        Assert.Equal("error_type=System.IO.IOException hresult=-5 source=Install-DradeZa.ps1 line=42", safe);
        // An extra field such as message fails the whole line instead of being dropped.
        Assert.False(BootstrapperContract.TryReadDiagnostic("DRADEZA_DIAGNOSTIC {\"source\":\"a.ps1\",\"line\":1,\"errorType\":\"System.X\",\"hresult\":0,\"message\":\"secret\"}", out safe));
        // A source holding a drive path and a space is refused.
        Assert.False(BootstrapperContract.TryReadDiagnostic("DRADEZA_DIAGNOSTIC {\"source\":\"C:/a b.ps1\",\"line\":1,\"errorType\":\"System.X\",\"hresult\":0}", out safe));
        // Line numbers below 1 are refused.
        Assert.False(BootstrapperContract.TryReadDiagnostic("DRADEZA_DIAGNOSTIC {\"source\":\"a.ps1\",\"line\":0,\"errorType\":\"System.X\",\"hresult\":0}", out safe));
        // Changing the error type's leading namespace away from System is enough to refuse the
        // line.
        Assert.False(BootstrapperContract.TryReadDiagnostic("DRADEZA_DIAGNOSTIC {\"source\":\"a.ps1\",\"line\":1,\"errorType\":\"Evil.X\",\"hresult\":0}", out safe));
        // A refused line leaves the out value null.
        Assert.Null(safe);
    }

    [Fact]
    public void ResultAcceptsStringArrayOrNullReasonsWithinBounds() {
        string safe;
        // A single string is taken as one reason code.
        Assert.True(BootstrapperContract.TryReadResult("DRADEZA_RESULT {\"status\":\"blocked\",\"phase\":\"preflight\",\"reasonCodes\":\"disk_full\"}", out safe));
        Assert.Equal("result status=blocked phase=preflight reasons=disk_full", safe);
        // Array entries are joined with commas and no spaces.
        Assert.True(BootstrapperContract.TryReadResult("DRADEZA_RESULT {\"status\":\"blocked\",\"phase\":\"preflight\",\"reasonCodes\":[\"a\",\"b\"]}", out safe));
        Assert.Equal("result status=blocked phase=preflight reasons=a,b", safe);
        // A null reasonCodes is written as none.
        Assert.True(BootstrapperContract.TryReadResult("DRADEZA_RESULT {\"status\":\"blocked\",\"phase\":\"preflight\",\"reasonCodes\":null}", out safe));
        Assert.EndsWith("reasons=none", safe);
        // Nine reason codes exceed the limit.
        Assert.False(BootstrapperContract.TryReadResult("DRADEZA_RESULT {\"status\":\"blocked\",\"phase\":\"preflight\",\"reasonCodes\":[\"a\",\"b\",\"c\",\"d\",\"e\",\"f\",\"g\",\"h\",\"i\"]}", out safe));
        // Non-string entries are refused.
        Assert.False(BootstrapperContract.TryReadResult("DRADEZA_RESULT {\"status\":\"blocked\",\"phase\":\"preflight\",\"reasonCodes\":[1]}", out safe));
        // A status with uppercase letters or punctuation is refused.
        Assert.False(BootstrapperContract.TryReadResult("DRADEZA_RESULT {\"status\":\"Blocked!\",\"phase\":\"preflight\",\"reasonCodes\":null}", out safe));
    }

    [Theory]
    [InlineData("installed", "The installer reported success; waiting for process completion.")]
    [InlineData("rolled-back", "Installation failed; the previous runtime was restored.")]
    [InlineData("installed-x", "The installer returned a result that requires inspection.")]
    public void ResultExplanationIsAlwaysAcceptedByTheActivity(string status, string expected) {
        // Known statuses map to fixed sentences; any other well-formed status, such as
        // installed-x, falls back to the inspection sentence.
        string text = BootstrapperContract.ResultExplanation("DRADEZA_RESULT {\"status\":\"" + status + "\",\"phase\":\"complete\",\"reasonCodes\":[]}");
        Assert.Equal(expected, text);
        // Each returned sentence must also pass the activity's own check, so the text HandleLine
        // passes to RecordResult is one the activity recognizes.
        Assert.True(InstallerActivity.IsResultExplanation(text));
        // A result without a status yields null instead of a sentence.
        Assert.Null(BootstrapperContract.ResultExplanation("DRADEZA_RESULT {}"));
    }

    [Fact]
    public void PhaseEventTakesOnlyStartedPassedOrFailed() {
        string phase, state;
        Assert.True(BootstrapperContract.TryReadPhaseEvent("DRADEZA_EVENT {\"event\":\"phase\",\"name\":\"complete\",\"state\":\"passed\"}", out phase, out state));
        Assert.Equal("complete", phase);
        // warning is refused even though the phase name is known.
        Assert.False(BootstrapperContract.TryReadPhaseEvent("DRADEZA_EVENT {\"event\":\"phase\",\"name\":\"complete\",\"state\":\"warning\"}", out phase, out state));
        // An unknown phase name is refused even with a valid state.
        Assert.False(BootstrapperContract.TryReadPhaseEvent("DRADEZA_EVENT {\"event\":\"phase\",\"name\":\"reboot\",\"state\":\"passed\"}", out phase, out state));
    }

    [Fact]
    public void ActivityEventRefusesEscapesDuplicatesAndForeignKeys() {
        string phase, state; int timeout;
        // The activity reader also takes waiting_user and an optional timeoutSeconds.
        Assert.True(BootstrapperContract.TryReadActivityEvent("DRADEZA_EVENT {\"event\":\"phase\",\"name\":\"owner_approval\",\"state\":\"waiting_user\",\"timeoutSeconds\":900}", out phase, out state, out timeout));
        Assert.Equal(900, timeout);
        Assert.False(BootstrapperContract.TryReadActivityEvent("DRADEZA_EVENT {\"event\":\"phase\",\"na\\u006de\":\"preflight\",\"state\":\"passed\"}", out phase, out state, out timeout));
        // A repeated key is refused; neither copy wins.
        Assert.False(BootstrapperContract.TryReadActivityEvent("DRADEZA_EVENT {\"event\":\"phase\",\"name\":\"preflight\",\"name\":\"cleanup\",\"state\":\"passed\"}", out phase, out state, out timeout));
        // Any key outside the expected set fails the event.
        Assert.False(BootstrapperContract.TryReadActivityEvent("DRADEZA_EVENT {\"event\":\"phase\",\"name\":\"preflight\",\"state\":\"passed\",\"note\":1}", out phase, out state, out timeout));
        // 3601 seconds lies above the accepted timeout range.
        Assert.False(BootstrapperContract.TryReadActivityEvent("DRADEZA_EVENT {\"event\":\"phase\",\"name\":\"preflight\",\"state\":\"passed\",\"timeoutSeconds\":3601}", out phase, out state, out timeout));
        // A refused event leaves timeout at 0.
        Assert.Equal(0, timeout);
    }

    [Fact]
    public void DownloadEventNeedsWholeBytesWithinTheKnownTotal() {
        long bytes, total;
        // Counts beyond the 32-bit range parse into the long, and a totalBytes of -1, meaning no
        // total, accepts any count.
        Assert.True(BootstrapperContract.TryReadDownloadEvent("DRADEZA_EVENT {\"event\":\"progress\",\"name\":\"download\",\"bytes\":5000000000,\"totalBytes\":-1}", out bytes, out total));
        Assert.Equal(5000000000L, bytes);
        // A count above a known total is refused.
        Assert.False(BootstrapperContract.TryReadDownloadEvent("DRADEZA_EVENT {\"event\":\"progress\",\"name\":\"download\",\"bytes\":500,\"totalBytes\":400}", out bytes, out total));
        // Fractional numbers are refused.
        Assert.False(BootstrapperContract.TryReadDownloadEvent("DRADEZA_EVENT {\"event\":\"progress\",\"name\":\"download\",\"bytes\":1.5,\"totalBytes\":4}", out bytes, out total));
        // A repeated bytes key is refused.
        Assert.False(BootstrapperContract.TryReadDownloadEvent("DRADEZA_EVENT {\"event\":\"progress\",\"name\":\"download\",\"bytes\":1,\"bytes\":2,\"totalBytes\":4}", out bytes, out total));
    }

    [Fact]
    public void VerifySha256ComparesHexDigestIgnoringCase() {
        byte[] data = Encoding.ASCII.GetBytes("abc");
        // Uppercase hex matches.
        Assert.True(BootstrapperContract.VerifySha256(data, "BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD"));
        // Besides case, only the last hex digit differs from the matching value above, and that is
        // enough to fail.
        Assert.False(BootstrapperContract.VerifySha256(data, "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ae"));
        // Non-hex characters give false.
        Assert.False(BootstrapperContract.VerifySha256(data, "zz7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad"));
    }
}
