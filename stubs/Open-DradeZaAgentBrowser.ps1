# Stand-in for the Agent Browser launcher the installer puts beside the tray: it only logs that it ran.
Add-Content -LiteralPath $env:DRADEZA_STUB_LOG 'Open-DradeZaAgentBrowser.ps1'
