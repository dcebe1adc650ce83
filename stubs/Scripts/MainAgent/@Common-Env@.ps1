# Stand-in for the Windows host's common environment script that MainAgent runs before each of its
# scripts: it sets up what the scripts share (strict errors, the script folder).
$ErrorActionPreference = 'Stop'
$script:ScriptsFolder = Split-Path -Parent $MyInvocation.MyCommand.Path
