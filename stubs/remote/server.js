// Stand-in for the remote server that pairs with SelmeNex devices, prepares them with a test
// package and locks them. socket.io 2.x (the protocol the device's client library speaks) over
// HTTPS on 127.0.0.1 (port REMOTE_PORT, 8443 by default), with the certificate setup.sh makes. It
// answers SSDP searches on 127.0.0.1:SSDP_PORT (1900) with its URL (https://REMOTE_HOST:port/),
// serves data/packages/*.zip and POST /prepare, and sends commands typed at its console to the
// device that last advertised itself:
//   accept | reject | prepare [package] [password] [startUrl] [shouldClean] | lock | unlock |
//   secondary <ip> [promoted] | unpair
// It prints every request and ack it gets.
const fs = require('fs');
const path = require('path');
const https = require('https');
const dgram = require('dgram');
const readline = require('readline');

const port = Number(process.env.REMOTE_PORT || 8443);
const host = process.env.REMOTE_HOST || 'localhost';
const ssdpPort = Number(process.env.SSDP_PORT || 1900);
const name = process.env.REMOTE_NAME || 'Remote stand-in';
const data = path.join(__dirname, 'data');
const deviceType = 'urn:schemas-upnp-org:device:RemoteServer:1';

let paired = false;
let sentPackageId = null;
let packageCount = 0;
let device = null;

const server = https.createServer({
    key: fs.readFileSync(path.join(data, 'server.key')),
    cert: fs.readFileSync(path.join(data, 'server.crt')),
}, (req, res) => {
    console.log(`HTTP ${req.method} ${req.url}`);
    const file = path.join(data, 'packages', path.basename(req.url.split('?')[0]));
    if (req.method === 'GET' && req.url.startsWith('/packages/') && fs.existsSync(file)) {
        res.writeHead(200, { 'Content-Type': 'application/zip', 'Content-Length': fs.statSync(file).size });
        fs.createReadStream(file).pipe(res);
    } else if (req.method === 'POST' && req.url === '/prepare') {
        let body = '';
        req.on('data', chunk => body += chunk);
        req.on('end', () => {
            console.log(`Prepare request from ${req.headers.id}: ${body}`);
            res.writeHead(200, { 'Content-Type': 'application/json' });
            res.end(JSON.stringify({ prepared: sentPackageId !== null, testPackageId: sentPackageId }));
        });
    } else {
        res.writeHead(404);
        res.end();
    }
});

const io = require('socket.io')(server);
io.on('connection', socket => {
    console.log(`Device connected (${socket.id})`);
    socket.on('replay.advertise', (request, ack) => {
        device = socket;
        console.log(`Advertise: ${JSON.stringify(request)}`);
        ack(paired, name);
    });
    socket.on('prepared', (request, ack) => {
        const prepared = !!request.testPackageId && request.testPackageId === sentPackageId;
        console.log(`Prepared check: ${JSON.stringify(request)} -> ${prepared}`);
        ack(prepared);
    });
    socket.on('disconnect', reason => {
        console.log(`Device disconnected (${reason})`);
        if (device === socket) device = null;
    });
});

function send(event, ...payload) {
    if (!device) return console.log('No device connected');
    console.log(`Sending ${event} ${JSON.stringify(payload)}`);
    device.emit(event, ...payload, (...args) => console.log(`ACK ${event}: ${JSON.stringify(args)}`));
}

const commands = {
    accept: () => { paired = true; send('replay.pairing.accepted'); },
    reject: () => { paired = false; send('replay.pairing.rejected'); },
    unpair: () => { paired = false; send('replay.pairing.unpair'); },
    lock: () => send('replay.control.lockdown', { data: { unlock: false } }),
    unlock: () => send('replay.control.lockdown', { data: { unlock: true } }),
    secondary: (ip, promoted) => send('secondary.remote.info', [{ ipAddress: ip, isPromoted: promoted === 'promoted' }]),
    prepare: (pkg = 'test.zip', password = 'secret', startUrl = `https://${host}:${port}/start`, shouldClean = 'false') => {
        sentPackageId = `${path.basename(pkg, '.zip')}-${++packageCount}`;
        send('replay.preparation.payload', [{
            id: sentPackageId, testPackageUrl: `/packages/${pkg}`, password, startUrl, shouldClean: shouldClean === 'true',
        }]);
    },
};

readline.createInterface({ input: process.stdin }).on('line', line => {
    const [command, ...args] = line.trim().split(/\s+/);
    if (commands[command]) commands[command](...args);
    else if (command) console.log(`Commands: ${Object.keys(commands).join(', ')}`);
});

const ssdp = dgram.createSocket('udp4');
ssdp.on('message', (message, from) => {
    const text = message.toString();
    const target = (/^ST:\s*(.*)$/im.exec(text) || [])[1];
    if (!text.startsWith('M-SEARCH') || (target !== deviceType && target !== 'ssdp:all')) return;
    console.log(`SSDP search from ${from.address}:${from.port}`);
    const answer = `HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=1800\r\nST: ${deviceType}\r\n` +
        `USN: uuid:selmenex-remote-${port}::${deviceType}\r\nLOCATION: https://${host}:${port}/\r\n\r\n`;
    ssdp.send(answer, from.port, from.address);
});
ssdp.bind(ssdpPort, '127.0.0.1');

server.listen(port, '127.0.0.1', () => console.log(`Remote stand-in listening on https://${host}:${port}/`));
