// Small working replacement for the product's local service, which is not in this repository.
// It does what the shell calls: it listens on 127.0.0.1 at ALVITOR_PORT (0 = any free port),
// prints its address on stdout, answers the native routes that carry the shell's token, and exits
// on SIGTERM. The payment service is not rebuilt: every order answers unpaid.
'use strict';
const http = require('node:http');
const fs = require('node:fs');
const path = require('node:path');
const crypto = require('node:crypto');

const token = process.env.ALVITOR_NATIVE_TOKEN || '';
// The video and image types of the shell's own file filter.
const kinds = { '.mp4': 'video', '.m4v': 'video', '.mov': 'video', '.webm': 'video',
  '.png': 'image', '.jpg': 'image', '.jpeg': 'image', '.webp': 'image', '.gif': 'image', '.bmp': 'image' };

const newId = () => crypto.randomBytes(16).toString('hex');
const isFolder = (p) => typeof p === 'string' && path.isAbsolute(p) && fs.existsSync(p) && fs.statSync(p).isDirectory();

function collect(file, assets) {
  const stat = fs.statSync(file);
  if (stat.isDirectory()) {
    for (const name of fs.readdirSync(file).sort()) collect(path.join(file, name), assets);
  } else {
    const kind = kinds[path.extname(file).toLowerCase()];
    if (kind) assets.push({ id: newId(), name: path.basename(file), kind, size: stat.size });
  }
}

const routes = {
  'export-folder': ({ path: folder }) => {
    if (!isFolder(folder)) return [400, { error: '所选文件夹不存在或不是绝对路径，请重新选择' }];
    return [200, { id: newId(), path: folder }];
  },
  'dual-purchases/folder': (body) => routes['export-folder'](body),
  'dual-purchases/open': ({ id }) =>
    typeof id === 'string' && /^[a-f0-9]{32}$/.test(id) ? [200, { simulated: true }] : [400, { error: '订单号无效' }],
  assets: ({ paths }) => {
    if (!Array.isArray(paths) || paths.length === 0 ||
        !paths.every((p) => typeof p === 'string' && path.isAbsolute(p) && fs.existsSync(p))) {
      return [400, { error: '素材路径无效' }];
    }
    const assets = [];
    for (const p of paths) collect(p, assets);
    return [200, { assets }];
  },
};

const server = http.createServer((req, res) => {
  const send = (status, body) => {
    res.writeHead(status, { 'content-type': 'application/json; charset=utf-8' });
    res.end(JSON.stringify(body));
  };
  const url = new URL(req.url, 'http://127.0.0.1');
  const route = url.pathname.startsWith('/api/native/') && routes[url.pathname.slice('/api/native/'.length)];
  if (req.method !== 'POST' || !route) return send(404, { error: 'not found' });
  if (!token || req.headers['x-alvitor-native'] !== token) return send(403, { error: '本机服务拒绝了未授权的请求' });
  let raw = '';
  req.setEncoding('utf8');
  req.on('data', (chunk) => { raw += chunk; });
  req.on('end', () => {
    let body;
    try { body = JSON.parse(raw); } catch { return send(400, { error: '请求内容无效' }); }
    if (body === null || typeof body !== 'object') return send(400, { error: '请求内容无效' });
    try { send(...route(body)); } catch { send(500, { error: '本机服务出错' }); }
  });
});

server.listen(Number(process.env.ALVITOR_PORT || 0), '127.0.0.1', () => {
  console.log(`http://127.0.0.1:${server.address().port}`);
});
process.on('SIGTERM', () => process.exit(0));
