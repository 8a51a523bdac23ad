// Stand-in for the connector, another program: a small server on 127.0.0.1:21214 that serves
// the files beside it, answers 404 for what is not there and writes a line for each request.
const http = require('http');
const fs = require('fs');
const path = require('path');

http.createServer((req, res) => {
  console.log(req.method + ' ' + req.url);
  const file = path.join(__dirname, path.normalize(decodeURIComponent(req.url.split('?')[0])));
  fs.readFile(file, (err, data) => {
    if (err) { res.writeHead(404); res.end('not found'); return; }
    res.writeHead(200, { 'Content-Type': file.endsWith('.html') ? 'text/html; charset=utf-8' : 'application/octet-stream' });
    res.end(data);
  });
}).listen(21214, '127.0.0.1', () => console.log('connector listening on 127.0.0.1:21214'));
