#!/usr/bin/env python3
# Stand-in for GitHub's releases API and release downloads: an HTTP proxy on 127.0.0.1 that answers CONNECT
# for api.github.com and github.com with TLS and serves the releases in RELEASES_DIR, one sub-folder a tag.
# Usage: server.py RELEASES_DIR CERT_DIR (cert.pem and key.pem); prints the port it listens on.
import hashlib, http.server, json, os, re, ssl, sys

releases, certs = sys.argv[1], sys.argv[2]
context = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
context.load_cert_chain(os.path.join(certs, 'cert.pem'), os.path.join(certs, 'key.pem'))


def latest():
    tags = [tag for tag in os.listdir(releases) if os.path.isdir(os.path.join(releases, tag))]
    return max(tags, key=lambda tag: [int(n) for n in re.findall(r'\d+', tag)])


def release(owner, repo):
    tag = latest()
    assets = []
    for name in sorted(os.listdir(os.path.join(releases, tag))):
        data = open(os.path.join(releases, tag, name), 'rb').read()
        assets.append({'name': name, 'size': len(data), 'digest': 'sha256:' + hashlib.sha256(data).hexdigest(),
                       'browser_download_url': 'https://github.com/%s/%s/releases/download/%s/%s' % (owner, repo, tag, name)})
    return json.dumps({'tag_name': tag, 'assets': assets}).encode()


class Handler(http.server.BaseHTTPRequestHandler):
    def do_CONNECT(self):
        self.send_response(200)
        self.end_headers()
        Handler(context.wrap_socket(self.connection, server_side=True), self.client_address, self.server)
        self.close_connection = True

    def do_GET(self):
        host = self.headers.get('Host', '').split(':')[0]
        parts = self.path.split('?')[0].split('/')
        body = None
        if host == 'api.github.com' and len(parts) == 6 and parts[1] == 'repos' and parts[4:] == ['releases', 'latest']:
            body = release(parts[2], parts[3])
        elif host == 'github.com' and len(parts) == 7 and parts[3:5] == ['releases', 'download'] and \
                os.path.isfile(os.path.join(releases, parts[5], parts[6])):
            body = open(os.path.join(releases, parts[5], parts[6]), 'rb').read()
        if body is None:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = http.server.ThreadingHTTPServer(('127.0.0.1', 0), Handler)
print(server.server_address[1], flush=True)
server.serve_forever()
