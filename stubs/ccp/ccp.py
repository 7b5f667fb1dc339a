#!/usr/bin/env python3
# Stand-in for the vendor's S3 control panel (ccp_url) and certificate server (sasp_url).
# Not part of the product: it answers the agent as SSL_Tools and the commands' callers expect, on 127.0.0.1 only,
# keeps its state in memory, and issues real certificates from a root and an intermediate CA that
# it makes with openssl when it starts.
# usage: ccp.py PORT LOGIN PASSWORD BUNDLE_DIR
import base64, hashlib, io, os, subprocess, sys, tempfile, threading, time, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qsl, quote

port, login, password, bundle_dir = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]
ca_dir = tempfile.mkdtemp(prefix='ccp_ca_')
registered, queue, commands, responses, csrs = set(), [], {}, {}, {}
lock = threading.Condition()


def openssl(*args, data=None):
    return subprocess.run(('openssl',) + args, input=data, capture_output=True, check=True, cwd=ca_dir).stdout


def make_cas():
    openssl('req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-keyout', 'root.key', '-out', 'root.crt', '-days', '3650',
            '-subj', '/O=Vendor Stand-in/CN=Stand-in Root CA')
    openssl('req', '-new', '-newkey', 'rsa:2048', '-nodes', '-keyout', 'inter.key', '-out', 'inter.csr',
            '-subj', '/O=Vendor Stand-in/CN=Stand-in Intermediate CA')
    with open(os.path.join(ca_dir, 'ca.ext'), 'w') as f:
        f.write('basicConstraints=critical,CA:TRUE\nkeyUsage=critical,keyCertSign,cRLSign\n')
    openssl('x509', '-req', '-in', 'inter.csr', '-CA', 'root.crt', '-CAkey', 'root.key', '-CAcreateserial',
            '-out', 'inter.crt', '-days', '3650', '-extfile', 'ca.ext')


def form(body):
    return dict(parse_qsl(body, keep_blank_values=True))


def answer(pairs):
    return '&'.join(k + '=' + quote(str(v), safe='') for k, v in pairs)


def issue(order):
    csr = csrs.get(order)
    if csr is None:
        return 'errorCode=2&errorMessage=Order+not+found'
    subject = openssl('req', '-noout', '-subject', '-nameopt', 'multiline', data=csr.encode()).decode()
    cn = [l.split('=', 1)[1].strip() for l in subject.splitlines() if l.strip().startswith('commonName')][0]
    cert = openssl('x509', '-req', '-CA', 'inter.crt', '-CAkey', 'inter.key', '-CAcreateserial', '-days', '365',
                   '-copy_extensions', 'copyall', data=csr.encode())
    out = io.BytesIO()
    now = time.localtime()[:6]
    with zipfile.ZipFile(out, 'w') as z:
        files = [('IntermediateCA.crt', open(os.path.join(ca_dir, 'inter.crt'), 'rb').read()),
                 ('RootCA.crt', open(os.path.join(ca_dir, 'root.crt'), 'rb').read()),
                 (cn.replace('.', '_').replace('*', 'STAR') + '.crt', cert)]
        for i, (name, data) in enumerate(files):  # creation order: intermediate, root, then the domain
            z.writestr(zipfile.ZipInfo(name, now[:5] + (min(now[5], 50) + 2 * i,)), data)
    return answer([('errorCode', 0), ('contentType', 'zip'), ('fileName', order + '.zip'),
                   ('fileContent', base64.b64encode(out.getvalue()).decode())])


def keygen():
    key = os.path.join(tempfile.mkdtemp(), 'key')
    subprocess.run(['ssh-keygen', '-m', 'PEM', '-t', 'rsa', '-b', '2048', '-N', '', '-q', '-f', key], check=True)
    return answer([('errorCode', 0), ('key1', open(key).read()), ('key2', open(key + '.pub').read())])


class Handler(BaseHTTPRequestHandler):
    def send(self, body, code=200, ctype='text/plain'):
        data = body if isinstance(body, bytes) else body.encode()
        self.send_response(code)
        self.send_header('Content-Type', ctype)
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        trid = self.path.rsplit('/', 1)[-1]
        with lock:
            if self.path.startswith('/responses/') and trid in responses:
                return self.send(responses[trid])
        self.send('not yet', 404)

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get('Content-Length') or 0)).decode()
        req = form(body)
        path = self.path
        if path == '/queue':
            with lock:
                trid = str(len(commands) + 1)
                commands[trid] = dict(req, trid=trid)
                queue.append(trid)
                lock.notify_all()
            return self.send('trid=' + trid)
        if path == '/ws/register':
            good = base64.b64encode(hashlib.sha256((req.get('salt', '') + password).encode()).digest()).decode()
            if req.get('login') == login and req.get('password') == good:
                registered.add(req.get('uid'))
                return self.send('errorCode=0')
            return self.send('errorCode=1&errorMessage=Wrong+login+or+password')
        if path == '/ws/commandrequest':
            if req.get('uid') not in registered:
                return self.send('errorCode=403')
            with lock:
                lock.wait_for(lambda: queue, timeout=10)
                command = commands[queue.pop(0)] if queue else {'command': 0}
            return self.send(answer([('errorCode', 0)] + list(command.items())))
        if path == '/ws/commandresponse':
            trid = req.get('trid', '')
            with lock:
                responses[trid] = body
                command = commands.get(trid, {})
                if command.get('command') == '4' and req.get('errorCode') == '0':
                    csrs[command.get('order', '').replace('#', '_')] = req.get('csr')
            return self.send('errorCode=0')
        if path == '/ws/keygen':
            return self.send(keygen())
        if path == '/ws/agentbundle':
            out = io.BytesIO()
            with zipfile.ZipFile(out, 'w') as z:
                for name in os.listdir(bundle_dir):
                    z.write(os.path.join(bundle_dir, name), name)
            return self.send(out.getvalue(), ctype='application/zip')
        if path == '/products/download/AIApiGetCertificate':
            return self.send(issue(req.get('orderNumber', '').replace('#', '_')))
        self.send('errorCode=404', 404)


make_cas()
ThreadingHTTPServer(('127.0.0.1', port), Handler).serve_forever()
