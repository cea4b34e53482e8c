#!/bin/sh
# Stand-in Steam/Dota installer, used to run unMuteDota under Mono on Linux: lays out a fake
# Steam folder (steamclient64.dll, presence.txt, loginusers.vdf, game folder with dota2 and
# steam_api64.dll), writes the Mono registry values for $HOME and starts the dota2 stand-in.
# Usage: stubs/setup.sh DIR        set up DIR/Steam and start dota2 (pid in DIR/dota2.pid)
#        stubs/setup.sh DIR stop   kill the dota2 stand-in
# Edit DIR/Steam/presence.txt while the program runs; it is re-read on every Steam call.
set -e
[ -n "$1" ] || { echo "usage: $0 DIR [stop]" >&2; exit 2; }
here=$(cd "$(dirname "$0")" && pwd)
bin="$here/bin"
mkdir -p "$1"
dir=$(cd "$1" && pwd)
steam="$dir/Steam"
game="$steam/steamapps/common/dota 2 beta/game/bin/win64"
pidfile="$dir/dota2.pid"

# Succeeds when the pid file names a live process running this folder's dota2.
running() {
    [ -f "$pidfile" ] && pid=$(cat "$pidfile") && [ -n "$pid" ] &&
        [ "$(readlink "/proc/$pid/exe" 2>/dev/null)" = "$game/dota2" ]
}

if [ "$2" = stop ]; then
    if running; then
        kill "$pid"
        # Waits (up to 5 s) until the process is reaped, as a zombie still counts as dota2.
        n=0; while [ -e "/proc/$pid" ] && [ $n -lt 50 ]; do sleep 0.1; n=$((n + 1)); done
        echo "stopped dota2 ($pid)"
    else echo "dota2 stand-in not running"; fi
    rm -f "$pidfile"
    exit 0
fi

for f in libuser32.so libkernel32.so steamclient64.dll steam_api64.dll dota2; do
    [ -f "$bin/$f" ] || { "$here/build.sh"; break; }
done

# Copies through a temporary name so a file in use is replaced rather than overwritten.
put() { cp "$1" "$2.tmp" && mv -f "$2.tmp" "$2"; }
mkdir -p "$steam/config" "$game"
put "$bin/steamclient64.dll" "$steam/steamclient64.dll"
put "$bin/steam_api64.dll" "$game/steam_api64.dll"
# A running dota2 is left alone (replacing it would make its /proc exe look deleted).
running && was_running=1 || { was_running=; put "$bin/dota2" "$game/dota2"; }

[ -f "$steam/presence.txt" ] || cat > "$steam/presence.txt" <<'TXT'
# Stand-in Steam presence: steamid and name are the signed-in account, every other key=value
# line is a rich presence key. Lines starting with # are ignored.
steamid=76561198000000001
name=Stand-in Player
status=#DOTA_RP_PLAYING_AS
steam_display=#DOTA_RP_PLAYING_AS
WatchableGameID=90071996842377216
param0=#game_mode_22
param1=12
param2=#npc_dota_hero_axe
TXT
steamid=$(sed -n 's/^steamid=//p' "$steam/presence.txt" | head -n 1)
steamid=${steamid:-76561198000000001}

[ -f "$steam/config/loginusers.vdf" ] || printf '"users"\n{\n\t"%s"\n\t{\n\t\t"AccountName"\t"player"\n\t\t"PersonaName"\t"Stand-in Player"\n\t\t"MostRecent"\t"1"\n\t}\n}\n' "$steamid" > "$steam/config/loginusers.vdf"

# Sets one value in a Mono registry values.xml, keeping the other values in it.
set_reg() {
    mkdir -p "$(dirname "$1")"
    [ -f "$1" ] || printf '<values>\n</values>\n' > "$1"
    REG_NAME=$2 REG_TYPE=$3 REG_VALUE=$4 perl -0pi -e '
        my ($n, $t, $v) = @ENV{qw(REG_NAME REG_TYPE REG_VALUE)};
        $v =~ s/&/&amp;/g; $v =~ s/</&lt;/g; $v =~ s/>/&gt;/g;
        s{<value name="\Q$n\E"\s.*?</value>\s*}{}s;
        s{</values>}{<value name="$n"\ntype="$t">$v</value>\n</values>};' "$1"
}
account=$((steamid - 76561197960265728))
[ "$account" -le 2147483647 ] || account=$((account - 4294967296))
reg="$HOME/.mono/registry/CurrentUser/software/valve/steam"
set_reg "$reg/values.xml" SteamPath string "$steam"
set_reg "$reg/activeprocess/values.xml" ActiveUser int "$account"

if [ -n "$was_running" ]; then
    echo "dota2 stand-in already running ($pid)"
else
    nohup "$game/dota2" >/dev/null 2>&1 &
    echo $! > "$pidfile"
    echo "started dota2 stand-in ($!)"
fi
echo "Steam folder: $steam (registry under $HOME/.mono/registry)"
echo "export LD_LIBRARY_PATH=$bin\${LD_LIBRARY_PATH:+:\$LD_LIBRARY_PATH}"
echo "export PATH=$here:\$PATH"
