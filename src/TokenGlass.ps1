# Launcher: starts TokenGlass.exe from this script's own folder.
Start-Process -FilePath (Join-Path $PSScriptRoot 'TokenGlass.exe') -WorkingDirectory $PSScriptRoot
