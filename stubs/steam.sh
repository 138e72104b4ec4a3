#!/bin/sh
# Stand-in for Steam: makes a new temporary folder holding a Steam folder whose
# steamapps/libraryfolders.vdf lists a second library, a copy of stubs/game as that library's
# steamapps/common/4249110_Biohazard2, and home/, a HOME whose Mono registry holds SteamPath.
# Prints the temporary folder.
set -e
t=$(mktemp -d)
mkdir -p "$t/Steam/steamapps" "$t/Library/steamapps/common" "$t/home/.mono/registry/CurrentUser/software/valve/steam"
cp -r "$(dirname "$0")/game" "$t/Library/steamapps/common/4249110_Biohazard2"
cat > "$t/Steam/steamapps/libraryfolders.vdf" <<EOF
"libraryfolders"
{
	"0"
	{
		"path"		"$t/Steam"
	}
	"1"
	{
		"path"		"$t/Library"
	}
}
EOF
cat > "$t/home/.mono/registry/CurrentUser/software/valve/steam/values.xml" <<EOF
<values>
<value name="SteamPath" type="string">$t/Steam</value>
</values>
EOF
echo "$t"
