// Stand-in for the program's own Node.js service (its back end, which drives Android devices over ADB),
// which is not in this repository. It listens where the launcher says and answers with a small page
// that states the PORT and NODE_ENV it was started with.
const http = require('http');

const port = Number(process.env.PORT);
const nodeEnv = process.env.NODE_ENV;

http.createServer((req, res) => {
  res.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
  res.end(`<!doctype html>\n<title>DrCoder service stand-in</title>\n<p>PORT=${port}</p>\n<p>NODE_ENV=${nodeEnv}</p>\n`);
}).listen(port, '127.0.0.1', () => {
  console.log(`service stand-in (pid ${process.pid}) listening on http://127.0.0.1:${port} with NODE_ENV=${nodeEnv}`);
});
