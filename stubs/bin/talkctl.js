#!/usr/bin/env node
// Stand-in for the helper's control script (bin/talkctl.js), which is not in this repository. It
// keeps the settings that the tray's menu changes in CLAUDE_TALK_HOME/settings.json and prints
// what the tray reads as JSON on stdout. A user adds a project folder by editing that file:
// {"folders": {"/path/to/project": "inherit"}}. A wrong call prints a message on stderr only.
'use strict';
const fs = require('fs'), path = require('path'), os = require('os'), http = require('http');
const { spawnSync } = require('child_process');

const home = process.env.CLAUDE_TALK_HOME || path.join(os.homedir(), '.claude-talk');
const config = path.join(home, 'settings.json');
const log = path.join(home, 'helper.log');
const LEVELS = ['ask', 'edits', 'full'];

function load() {
  const s = fs.existsSync(config) ? JSON.parse(fs.readFileSync(config, 'utf8')) : {};
  return Object.assign({ default: 'ask', paused: false, paired: false, folders: {} }, s);
}

function save(s) {
  fs.mkdirSync(home, { recursive: true });
  fs.writeFileSync(config, JSON.stringify(s, null, 2) + '\n');
}

function note(line) {
  fs.mkdirSync(home, { recursive: true });
  fs.appendFileSync(log, new Date().toISOString() + ' ' + line + '\n');
}

// "ok" when the helper answers /api/hello with the token it wrote, else a word for what is wrong.
function relay(done) {
  let w;
  try { w = JSON.parse(fs.readFileSync(path.join(home, 'pc-window.json'), 'utf8')); } catch (e) { return done('stopped'); }
  const req = http.get({ host: '127.0.0.1', port: w.port, path: '/api/hello', headers: { 'X-PC-Token': w.token }, timeout: 3000 },
    res => { res.resume(); done(res.statusCode === 200 ? 'ok' : 'refused'); });
  req.on('timeout', () => req.destroy(new Error('timeout')));
  req.on('error', () => done('down'));
}

function fail(message) {
  process.stderr.write('talkctl: ' + message + '\n');
  process.exit(2);
}

function main(args) {
  const s = load();
  switch (args[0]) {
    case 'status':
      return relay(r => console.log(JSON.stringify({
        signedIn: spawnSync('claude', ['auth', 'status']).status === 0,
        relay: r, paused: !!s.paused, paired: !!s.paired, default: s.default, log: log, config: config })));
    case 'folders':
      return console.log(JSON.stringify(Object.keys(s.folders).map(f => ({ name: path.basename(f), folder: f, level: s.folders[f] }))));
    case 'default':
      if (!LEVELS.includes(args[1])) fail('the level must be one of ' + LEVELS.join(', '));
      s.default = args[1];
      return save(s);
    case 'folder':
      if (!(args[1] in s.folders)) fail('no such folder in ' + config + ': ' + args[1]);
      if (!['inherit'].concat(LEVELS).includes(args[2])) fail('the level must be inherit, ' + LEVELS.join(', '));
      s.folders[args[1]] = args[2];
      return save(s);
    case 'pause':
      if (args[1] !== 'on' && args[1] !== 'off') fail('pause takes on or off');
      s.paused = args[1] === 'on';
      return save(s);
    default:
      fail('usage: talkctl status | folders | default LEVEL | folder PATH LEVEL | pause on|off');
  }
}

module.exports = { home, config, log, load, save, note };
if (require.main === module) main(process.argv.slice(2));
