#!/usr/bin/env node
// Stand-in for the helper's phone setup (bin/setup.js), which is not in this repository; there is
// no phone relay here. Plain, it pairs: it records paired in the settings and writes a pairing code
// to the helper's log. With --show it writes the current pairing to the log again and changes nothing.
'use strict';
const crypto = require('crypto');
const ctl = require('./talkctl.js');

const s = ctl.load();
if (process.argv.includes('--show')) {
  ctl.note(s.paired ? 'pairing code ' + s.pairing : 'no phone paired yet');
} else {
  s.paired = true;
  s.pairing = crypto.randomBytes(4).toString('hex');
  ctl.save(s);
  ctl.note('paired; pairing code ' + s.pairing);
}
