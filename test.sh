#!/usr/bin/env bash
# Builds the program and its tests and runs them inside the namespace, under Xvfb.
. "$(dirname "$0")/stubs/here.sh"
dotnet build tests/Tests.csproj -c Release -o .run/tests -nologo -v q
rm -rf .run/test-data; mkdir -p .run/test-data
export XDG_DATA_HOME=$ROOT/.run/test-data NETSH_STATE=$ROOT/.run/test-data/netsh.json POWERSHELL_LOG=$ROOT/.run/test-data/powershell.log
rc=0; in_ns xvfb-run -a -s "-screen 0 1280x1024x24" mono --debug ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe .run/tests/Tests.dll -noshadow -xml .run/results.xml "$@" || rc=$?
python3 -c "import xml.etree.ElementTree as E;a=E.parse('.run/results.xml').getroot().find('assembly');print(a.get('passed'),'passed,',a.get('failed'),'failed')"
exit $rc
