// Stand-in for the Raven chat agent program (node) that CybeBexServer starts as
// `node --use-system-ca src/server/index.mjs` in the agent root. It listens on 127.0.0.1:RAVEN_PORT
// (0 = any free port), prints `RAVEN_READY <port>`, keeps the documents the plug-in registers,
// serves ../web/index.html at /d/<serial>/, and forwards native operations posted to
// /internal/native as `RAVEN_NATIVE_REQUEST <base64 JSON>` lines on stdout, answering with the
// matching `RAVEN_NATIVE_RESULT <base64 JSON>` line read from stdin. Closing stdin stops it.
import http from 'node:http';
import fs from 'node:fs';
import path from 'node:path';
import readline from 'node:readline';
import { randomUUID } from 'node:crypto';

const token = process.env.RAVEN_CONTROL_TOKEN || '';
const webRoot = process.env.RAVEN_WEB_ROOT;
const documents = new Map(); // serial -> { documentSerial, folder, fileName }
const pending = new Map(); // requestId -> resolve

const authorized = (req) => token !== '' && req.headers.authorization === 'Bearer ' + token;

function send(res, status, value, type = 'application/json') {
	res.writeHead(status, { 'Content-Type': type });
	res.end(type === 'application/json' ? JSON.stringify(value) : value);
}

async function readJson(req) {
	let text = '';
	for await (const chunk of req) text += chunk;
	return text ? JSON.parse(text) : {};
}

function forwardNative(body) {
	const requestId = randomUUID();
	const line = Buffer.from(JSON.stringify({
		token, requestId,
		documentSerial: body.documentSerial, chatCwd: body.chatCwd,
		operation: body.operation, args: body.args, timeoutMs: body.timeoutMs
	}), 'utf8').toString('base64');
	return new Promise((resolve) => {
		// The plug-in answers with status 124 itself after timeoutMs; this only covers a lost reply.
		const timer = setTimeout(() => {
			pending.delete(requestId);
			resolve({ ok: false, status: 124, stdout: '', stderr: '', error: 'No native result arrived.' });
		}, (Number(body.timeoutMs) > 0 ? Number(body.timeoutMs) : 0) + 5000);
		pending.set(requestId, (result) => { clearTimeout(timer); resolve(result); });
		process.stdout.write('RAVEN_NATIVE_REQUEST ' + line + '\n');
	});
}

const server = http.createServer(async (req, res) => {
	const url = new URL(req.url, 'http://127.0.0.1');
	const parts = url.pathname.split('/').filter(Boolean);
	try {
		if (parts[0] === 'internal') {
			if (!authorized(req)) return send(res, 403, { ok: false, error: 'Invalid control token.' });
			if (req.method === 'GET' && url.pathname === '/internal/documents')
				return send(res, 200, { ok: true, documents: [...documents.values()] });
			if (req.method === 'POST' && url.pathname === '/internal/documents/register') {
				const body = await readJson(req);
				const serial = Number(body.documentSerial);
				if (!(serial > 0)) return send(res, 400, { ok: false, error: 'A positive documentSerial is required.' });
				documents.set(serial, { documentSerial: serial, folder: body.folder ?? null, fileName: body.fileName ?? null });
				return send(res, 200, { ok: true, url: '/d/' + serial + '/' });
			}
			if (req.method === 'POST' && parts[1] === 'documents' && parts.length === 4 && parts[3] === 'close') {
				await readJson(req);
				return documents.delete(Number(parts[2]))
					? send(res, 200, { ok: true }) : send(res, 404, { ok: false, error: 'Unknown document.' });
			}
			if (req.method === 'POST' && url.pathname === '/internal/native')
				return send(res, 200, await forwardNative(await readJson(req)));
			return send(res, 404, { ok: false, error: 'Not found.' });
		}
		if (parts[0] === 'd' && parts.length >= 2) {
			const doc = documents.get(Number(parts[1]));
			if (!doc) return send(res, 404, { ok: false, error: 'Unknown document.' });
			const rest = parts.slice(2).join('/');
			if (req.method === 'GET' && rest === '' && url.pathname.endsWith('/'))
				return send(res, 200, fs.readFileSync(path.join(webRoot, 'index.html')), 'text/html; charset=utf-8');
			if (req.method === 'POST' && rest === 'api/chat/rhino/file-renamed') {
				doc.fileName = (await readJson(req)).fileName ?? doc.fileName;
				return send(res, 200, { ok: true });
			}
		}
		send(res, 404, { ok: false, error: 'Not found.' });
	} catch (error) {
		send(res, 400, { ok: false, error: error.message });
	}
});

const stdin = readline.createInterface({ input: process.stdin });
stdin.on('line', (line) => {
	if (!line.startsWith('RAVEN_NATIVE_RESULT ')) return;
	const envelope = JSON.parse(Buffer.from(line.slice('RAVEN_NATIVE_RESULT '.length), 'base64').toString('utf8'));
	// A reply without requestId (the plug-in could not parse the request) goes to the oldest waiter.
	const id = pending.has(envelope.requestId) ? envelope.requestId : pending.keys().next().value;
	const resolve = pending.get(id);
	if (!resolve) return;
	pending.delete(id);
	resolve(envelope.result);
});
// The plug-in owns stdin (RAVEN_OWNED_STDIN=1) and closes it to stop the agent.
stdin.on('close', () => process.exit(0));

server.listen(Number(process.env.RAVEN_PORT) || 0, '127.0.0.1', () => {
	process.stdout.write('RAVEN_READY ' + server.address().port + '\n');
});
