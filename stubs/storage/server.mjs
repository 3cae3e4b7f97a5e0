// Stand-in for the storage servers that OeCore's BizDataStorage, ProductImageStorage and
// SiteDataStorage (TorroZo.Restme.Rest clients) talk to: a file server backed by a folder.
//
//   POST or PUT /{path}   store the request body as the file at path (201), replacing it
//   GET /{path}           the stored bytes (200, application/octet-stream) or 404
//   HEAD /{path}          as GET, without the body
//   DELETE /{path}        remove the file (204) or 404
// Paths are relative to the folder; '..' segments and empty paths are refused (400).
//
// Environment: STORAGE_PORT (default 9400), STORAGE_DIR (default <os temp>/torrozo-storage).
// Start: node stubs/storage/server.mjs   (no npm packages needed)

import http from 'node:http';
import fs from 'node:fs/promises';
import os from 'node:os';
import path from 'node:path';

const HOST = '127.0.0.1';
const PORT = Number.parseInt(process.env.STORAGE_PORT ?? '9400', 10);
const ROOT = path.resolve(process.env.STORAGE_DIR ?? path.join(os.tmpdir(), 'torrozo-storage'));

function filePath(url) {
  const segments = new URL(url, 'http://x').pathname.split('/').filter(s => s.length > 0).map(decodeURIComponent);
  if (segments.length === 0 || segments.some(s => s === '..' || s === '.' || s.includes('/') || s.includes('\\')))
    return null;
  return path.join(ROOT, ...segments);
}

async function handle(req, res) {
  const file = filePath(req.url);
  if (!file) return send(res, 400);
  switch (req.method) {
    case 'POST':
    case 'PUT': {
      const chunks = [];
      for await (const chunk of req) chunks.push(chunk);
      await fs.mkdir(path.dirname(file), { recursive: true });
      await fs.writeFile(file, Buffer.concat(chunks));
      return send(res, 201);
    }
    case 'GET':
    case 'HEAD': {
      let data;
      try { data = await fs.readFile(file); } catch { return send(res, 404); }
      res.writeHead(200, { 'Content-Type': 'application/octet-stream', 'Content-Length': data.length });
      return res.end(req.method === 'GET' ? data : undefined);
    }
    case 'DELETE':
      try { await fs.unlink(file); } catch { return send(res, 404); }
      return send(res, 204);
    default:
      return send(res, 405);
  }
}

function send(res, status) {
  res.writeHead(status, { 'Content-Length': 0 });
  res.end();
}

await fs.mkdir(ROOT, { recursive: true });
http.createServer((req, res) => handle(req, res).catch(() => send(res, 500)))
  .listen(PORT, HOST, () => console.log(`storage stand-in on http://${HOST}:${PORT}, files in ${ROOT}`));
