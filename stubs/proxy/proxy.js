// Stand-in for an authenticating HTTP proxy: listens on 127.0.0.1:PORT and answers 407 with
// "Proxy-Authenticate: Basic" until the user and password given on its command line come; then it
// forwards plain HTTP and tunnels CONNECT, to loopback addresses only. It prints every request.
// Usage: node proxy.js <port> <user> <password>
const http = require('http');
const net = require('net');
const dns = require('dns');

const [port, user, password] = process.argv.slice(2);
const expected = 'Basic ' + Buffer.from(`${user}:${password}`).toString('base64');

function authorised(req) {
    const given = req.headers['proxy-authorization'];
    const ok = given === expected;
    console.log(`${req.method} ${req.url} ${given ? 'with' : 'without'} credentials -> ${ok ? 'allowed' : '407'}`);
    return ok;
}

// Resolves the host and refuses anything that is not on this machine's loopback.
function loopback(host, done) {
    dns.lookup(host, { family: 4 }, (err, address) => {
        if (err || !address.startsWith('127.')) return done(new Error(`${host} is not a loopback address`));
        done(null, address);
    });
}

const server = http.createServer((req, res) => {
    if (!authorised(req)) {
        res.writeHead(407, { 'Proxy-Authenticate': 'Basic realm="SelmeNex proxy stand-in"', 'Content-Length': 0 });
        return res.end();
    }
    const target = new URL(req.url);
    loopback(target.hostname, (err, address) => {
        if (err) { res.writeHead(403); return res.end(err.message); }
        const headers = { ...req.headers };
        delete headers['proxy-authorization'];
        const upstream = http.request({ host: address, port: target.port || 80, path: target.pathname + target.search,
            method: req.method, headers }, answer => {
            res.writeHead(answer.statusCode, answer.headers);
            answer.pipe(res);
        });
        upstream.on('error', e => { res.writeHead(502); res.end(e.message); });
        req.pipe(upstream);
    });
});

server.on('connect', (req, client, head) => {
    client.on('error', () => client.destroy());
    if (!authorised(req)) {
        return client.end('HTTP/1.1 407 Proxy Authentication Required\r\n' +
            'Proxy-Authenticate: Basic realm="SelmeNex proxy stand-in"\r\nContent-Length: 0\r\nConnection: close\r\n\r\n');
    }
    const [host, targetPort] = req.url.split(':');
    loopback(host, (err, address) => {
        if (err) return client.end('HTTP/1.1 403 Forbidden\r\n\r\n');
        const upstream = net.connect(Number(targetPort), address, () => {
            client.write('HTTP/1.1 200 Connection Established\r\n\r\n');
            upstream.write(head);
            upstream.pipe(client);
            client.pipe(upstream);
        });
        upstream.on('error', () => client.destroy());
        client.on('close', () => upstream.destroy());
    });
});

server.listen(Number(port), '127.0.0.1', () => console.log(`Proxy stand-in listening on http://127.0.0.1:${port}/`));
