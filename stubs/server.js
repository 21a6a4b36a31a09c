// Stand-in for the studio's Node server, which is not part of this project: on Node's own http
// module it answers GET /api/health and serves a plain page for the studio on port 5500.
const http = require('http');

http.createServer((req, res) => {
  if (req.method === 'GET' && req.url === '/api/health') {
    res.writeHead(200, { 'Content-Type': 'application/json' });
    res.end(JSON.stringify({ status: 'ok' }));
  } else if (req.method === 'GET' && req.url === '/') {
    res.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
    res.end('<!DOCTYPE html><html><head><title>MiroZa Studio</title></head><body><h1>MiroZa Studio</h1></body></html>');
  } else {
    res.writeHead(404);
    res.end();
  }
}).listen(5500, '127.0.0.1');
