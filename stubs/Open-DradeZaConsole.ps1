# Stand-in for the console launcher the installer puts beside the tray: it only logs that it ran.
Add-Content -LiteralPath $env:DRADEZA_STUB_LOG 'Open-DradeZaConsole.ps1'
