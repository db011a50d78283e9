// Stand-in for the portable package's sender service, written from what StreamStage.exe does
// with it: serves the sender page on 127.0.0.1 at --port, prints SS_DESKTOP_READY once it
// listens, reports a failure to listen as one line on standard error and exits when its standard
// input closes. Uses Node's own modules only.
import http from 'node:http';

const args = process.argv.slice(2);
const port = Number(args[args.indexOf('--port') + 1]);
const page = `<!doctype html>
<html lang="zh-CN">
<head><meta charset="utf-8"><title>流幕分享端</title><link rel="icon" href="data:,"></head>
<body>
<button id="start">开始分享</button>
<video id="preview" autoplay muted></video>
<script>
document.getElementById('start').onclick = async () => {
  document.getElementById('preview').srcObject = await navigator.mediaDevices.getDisplayMedia({ video: true });
};
</script>
</body>
</html>
`;

const server = http.createServer((request, response) => {
  if (request.method === 'GET' && new URL(request.url, 'http://127.0.0.1').pathname === '/publisher.html') {
    response.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
    response.end(page);
  } else {
    response.writeHead(404, { 'Content-Type': 'text/plain; charset=utf-8' });
    response.end('Not found');
  }
});
server.on('error', error => {
  process.stderr.write(`${error.message}\n`);
  process.exit(1);
});
server.listen(port, '127.0.0.1', () => console.log('SS_DESKTOP_READY'));
process.stdin.on('end', () => process.exit(0));
process.stdin.resume();
