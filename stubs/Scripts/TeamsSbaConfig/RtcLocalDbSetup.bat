#!/bin/sh
# Stand-in for the SBA's RtcLocalDbSetup.bat: installs the SQL Server Express instance RTCLOCAL of the local
# databases with SQL Server setup from the Windows host's sources folder (C:\sources: sources/ of the host state
# folder, WINDOWS_HOST_STATE, else WindowsHost of the program folder).
state="${WINDOWS_HOST_STATE:-$(dirname "$0")/../../WindowsHost}"
exec "${DOTNET_HOST_PATH:-dotnet}" "$state/sources/SQLEXPR_x64.EXE" /QS /ACTION=Install /FEATURES=SQLEngine /INSTANCENAME=RTCLOCAL "$@"
