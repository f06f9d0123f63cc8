#!/usr/bin/env node
// Stand-in for the PocketCrew helper (bin/helper.js), which is not in this repository; it answers
// no phone and runs no Claude. It serves what the window calls on 127.0.0.1, on a free port that
// it writes with a new token to CLAUDE_TALK_HOME/pc-window.json, and logs to the helper's log.
'use strict';
const fs = require('fs'), path = require('path'), http = require('http'), crypto = require('crypto');
const ctl = require('./talkctl.js');

fs.mkdirSync(ctl.home, { recursive: true });
const token = crypto.randomBytes(16).toString('hex');
let presence = 'none yet';

const esc = s => String(s).replace(/&/g, '&amp;').replace(/</g, '&lt;');

function idle() {
  try {
    const i = JSON.parse(fs.readFileSync(path.join(ctl.home, 'pc-idle.json'), 'utf8'));
    return i.idle + ' s (written ' + Math.round((Date.now() - i.t) / 1000) + ' s ago)';
  } catch (e) { return 'unknown'; }
}

const server = http.createServer((req, res) => {
  const allowed = req.headers['x-pc-token'] === token;
  if (req.url === '/api/hello' && req.method === 'GET') {
    res.writeHead(allowed ? 200 : 403).end(allowed ? 'hello' : 'forbidden');
  } else if (req.url === '/api/presence' && req.method === 'POST') {
    if (!allowed) return res.writeHead(403).end('forbidden');
    let body = '';
    req.on('data', d => body += d).on('end', () => {
      presence = body;
      ctl.note('presence ' + body);
      res.writeHead(200).end('ok');
    });
  } else if (req.url === '/' && req.method === 'GET') {
    const s = ctl.load();
    res.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' }).end(
      '<!doctype html><title>PocketCrew</title><h1>PocketCrew helper (stand-in)</h1>\n' +
      '<p>Paused: ' + !!s.paused + '</p>\n<p>Default level: ' + esc(s.default) + '</p>\n' +
      '<p>Last presence: ' + esc(presence) + '</p>\n<p>Idle: ' + esc(idle()) + '</p>\n');
  } else {
    res.writeHead(404).end('not found');
  }
});

server.listen(0, '127.0.0.1', () => {
  const port = server.address().port;
  fs.writeFileSync(path.join(ctl.home, 'pc-window.json'), JSON.stringify({ port, token }) + '\n');
  ctl.note('helper started, pid ' + process.pid + ', port ' + port);
});
