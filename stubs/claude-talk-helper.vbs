# Stand-in for the helper's Startup entry (a shell script here, run by the wscript.exe stand-in):
# starts node bin/helper.js from this folder in the background.
cd "$(dirname "$0")" && nohup node bin/helper.js >/dev/null 2>&1 &
