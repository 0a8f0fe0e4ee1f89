# Lorrolix update helper. AutomaticUpdateBackend checks this file against its SHA-256 pin and runs
# the verified text through powershell.exe -EncodedCommand, so any change to these bytes needs a
# new HelperSha256 in UpdateService.cs. With -VerifyOnly it only checks the installer: exit code 0
# means trusted. Otherwise it waits until every Lorrolix of the install directory has closed, runs
# the installer silently, writes last-result.txt beside the installer and reopens the profile.
param(
    [Parameter(Mandatory)][string]$Installer,
    [Parameter(Mandatory)][string]$Sha256,
    [Parameter(Mandatory)][string]$PublisherSha256,
    [Parameter(Mandatory)][string]$InstallDirectory,
    [Parameter(Mandatory)][int]$ParentId,
    [Parameter(Mandatory)][string]$ExpectedVersion,
    [string]$ProfileArgument,
    [switch]$VerifyOnly
)
$ErrorActionPreference = 'Stop'
# A trailing backslash would escape the closing quote of the /D= argument.
$directory = $InstallDirectory.TrimEnd('\')
$browser = Join-Path $directory 'Lorrolix.exe'
$result = Join-Path (Split-Path -Parent $Installer) 'last-result.txt'

# Hashes the installer through a handle that refuses writers and returns it open, so the file
# cannot be swapped between this check and the process start. The Authenticode check runs unless
# the publisher pin is the all-zero placeholder of an unsigned build.
function Open-Installer {
    $stream = [IO.File]::Open($Installer, 'Open', 'Read', 'Read')
    try {
        $sha = [Security.Cryptography.SHA256]::Create()
        if ([BitConverter]::ToString($sha.ComputeHash($stream)).Replace('-', '') -ne $Sha256) {
            throw 'The installer does not match the verified release.'
        }
        if ($PublisherSha256 -ne ('0' * 64)) {
            $signature = Get-AuthenticodeSignature -LiteralPath $Installer
            if ($signature.Status -ne 'Valid' -or
                [BitConverter]::ToString($sha.ComputeHash($signature.SignerCertificate.RawData)).Replace('-', '') -ne $PublisherSha256) {
                throw 'The installer is not signed by the expected publisher.'
            }
        }
        return $stream
    }
    catch {
        $stream.Dispose()
        throw
    }
}

if ($VerifyOnly) {
    try { (Open-Installer).Dispose() } catch { exit 1 }
    exit 0
}

$code = 0
try {
    # No browser process is forced to quit: the helper waits for the user to close them all.
    Wait-Process -Id $ParentId -ErrorAction SilentlyContinue
    while (Get-Process -Name Lorrolix -ErrorAction SilentlyContinue | Where-Object { $_.Path -eq $browser }) {
        Start-Sleep -Seconds 2
    }
    $verified = Open-Installer
    try {
        $start = New-Object Diagnostics.ProcessStartInfo $Installer, ('/S "/D=' + $directory + '"')
        $start.UseShellExecute = $false
        $setup = [Diagnostics.Process]::Start($start)
    }
    finally { $verified.Dispose() }
    $setup.WaitForExit()
    if ($setup.ExitCode -ne 0) { throw "Setup stopped with exit code $($setup.ExitCode)." }
    $expected = [version]$ExpectedVersion
    $file = (Get-Item -LiteralPath $browser).VersionInfo
    if ($file.FileMajorPart -ne $expected.Major -or $file.FileMinorPart -ne $expected.Minor -or $file.FileBuildPart -ne $expected.Build) {
        throw "Setup finished, but Lorrolix reports version $($file.FileMajorPart).$($file.FileMinorPart).$($file.FileBuildPart)."
    }
    Set-Content -LiteralPath $result -Encoding UTF8 -Value "Updated to Lorrolix $ExpectedVersion."
}
catch {
    $code = 1
    Set-Content -LiteralPath $result -Encoding UTF8 -Value ("The update to Lorrolix $ExpectedVersion did not install. " + $_.Exception.Message)
}
finally {
    Remove-Item -LiteralPath $Installer -ErrorAction SilentlyContinue
}
if (Test-Path -LiteralPath $browser) {
    if ($ProfileArgument) { Start-Process -FilePath $browser -WorkingDirectory $directory -ArgumentList $ProfileArgument }
    else { Start-Process -FilePath $browser -WorkingDirectory $directory }
}
exit $code
