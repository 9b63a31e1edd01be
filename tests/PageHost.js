"use strict";
// Test helper: runs the shell's page (UI/app.js) in Node with the few DOM members it uses. What the
// page posts to window.chrome.webview goes to stdout as one JSON line; each stdin line is a reply
// (it has an id) or a command of the test: {set, value}, {act}, {click, text}, {read}.
const fs = require("fs"), path = require("path"), readline = require("readline"), vm = require("vm");
class Element {
  constructor() { this.text = ""; this.children = []; this.dataset = {}; this.value = ""; this.hidden = false; this.checked = false; }
  get textContent() { return this.text + this.children.map(c => c.textContent).join(""); }
  set textContent(value) { this.text = String(value); this.children = []; }
  append(...nodes) { this.children.push(...nodes); }
  *all() { yield this; for (const child of this.children) yield* child.all(); }
}
const out = value => process.stdout.write(JSON.stringify(value) + "\n");
const elements = new Map();
const byId = id => { if (!elements.has(id)) elements.set(id, new Element()); return elements.get(id); };
const html = fs.readFileSync(path.join(__dirname, "index.html"), "utf8");
const buttons = [...html.matchAll(/data-act="(\w+)"/g)].map(m => { const b = new Element(); b.dataset.act = m[1]; return b; });
let listener = null;
const window = { chrome: { webview: { addEventListener: (_, f) => { listener = f; }, postMessage: m => out(m) } } };
const document = {
  getElementById: byId, createElement: () => new Element(), addEventListener() {},
  querySelectorAll: selector => selector === "[data-act]" ? buttons : []
};
vm.runInNewContext(fs.readFileSync(path.join(__dirname, "app.js"), "utf8"), { window, document, setTimeout, clearTimeout, console });
readline.createInterface({ input: process.stdin }).on("line", line => {
  const m = JSON.parse(line);
  if (m.id !== undefined) listener({ data: m });
  else if (m.set) byId(m.set).value = m.value;
  else if (m.act) buttons.find(b => b.dataset.act === m.act).onclick();
  else if (m.click) [...byId(m.click).all()].find(e => e.onclick && e.textContent.includes(m.text)).onclick();
  else if (m.read) out({ read: m.read, text: byId(m.read).textContent });
});
