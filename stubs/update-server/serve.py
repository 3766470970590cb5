# Stand-in for the update service at https://garroro.example/updates/: serves the folder given first
# over HTTPS on 127.0.0.1:443 with the certificate and key given next.
import functools, http.server, ssl, sys

root, cert, key = sys.argv[1:4]
server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), functools.partial(http.server.SimpleHTTPRequestHandler, directory=root))
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
