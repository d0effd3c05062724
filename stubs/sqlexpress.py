# Stand-in for SQL Server Express (instance SQLEXPRESS) and its SQL Browser: it accepts any login,
# prints the text of each batch it receives and answers every batch with DONE. It does not interpret T-SQL.
import contextlib, os, socket, ssl, subprocess, threading

name = socket.gethostname().split('.')[0]
host = socket.gethostbyname(name)
here = os.path.dirname(os.path.abspath(__file__))
crt, key = os.path.join(here, 'sqlexpress.crt'), os.path.join(here, 'sqlexpress.key')
subprocess.run(['openssl', 'req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '1', '-keyout', key, '-out', crt,
                '-subj', '/CN=' + name, '-addext', 'subjectAltName=DNS:' + name], check=True, capture_output=True)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(crt, key)
DONE = b'\xfd' + bytes(12)
product = 'SQLEXPRESS'.encode('utf-16-le')
body = bytes.fromhex('01 74000004') + bytes([len(product) // 2]) + product + bytes.fromhex('100003e8')
LOGINACK = b'\xad' + len(body).to_bytes(2, 'little') + body
PRELOGIN = bytes.fromhex('00 000b 0006 01 0011 0001 ff 100003e80000 01')  # VERSION 16.0.1000, ENCRYPTION on

def browser():
    udp = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    udp.bind((host, 1434))
    text = f'ServerName;{name};InstanceName;SQLEXPRESS;IsClustered;No;Version;16.0.1000.6;tcp;1433;;'.encode()
    while True:
        request, peer = udp.recvfrom(1024)
        if request[:1] == b'\x04':
            udp.sendto(b'\x05' + len(text).to_bytes(2, 'little') + text, peer)

def serve(connection):
    tls, incoming, outgoing = None, ssl.MemoryBIO(), ssl.MemoryBIO()
    buffer = b''

    def recv():
        data = connection.recv(65536)
        if not data:
            raise EOFError
        return data

    def receive(count):
        nonlocal buffer
        while len(buffer) < count:
            try:
                buffer += tls.read(65536) if tls else recv()
            except ssl.SSLWantReadError:
                incoming.write(recv())
        data, buffer = buffer[:count], buffer[count:]
        return data

    def message():
        data = b''
        while True:
            header = receive(8)
            data += receive(int.from_bytes(header[2:4], 'big') - 8)
            if header[1] & 1:
                return header[0], data

    def send(kind, data):
        packet = bytes([kind, 1]) + (len(data) + 8).to_bytes(2, 'big') + bytes(4) + data
        if tls:
            tls.write(packet)
            packet = outgoing.read()
        connection.sendall(packet)

    with connection, contextlib.suppress(EOFError):  # the client has left
        message()
        send(0x04, PRELOGIN)
        handshake = context.wrap_bio(incoming, outgoing, server_side=True)
        while True:
            try:
                handshake.do_handshake()
                break
            except ssl.SSLWantReadError:
                if outgoing.pending:
                    send(0x12, outgoing.read())
                incoming.write(message()[1])
        connection.sendall(outgoing.read())
        tls = handshake
        while True:
            kind, data = message()
            if kind == 0x01:
                print(data[int.from_bytes(data[:4], 'little'):].decode('utf-16-le').strip(), flush=True)
            send(0x04, LOGINACK + DONE if kind == 0x10 else DONE)

threading.Thread(target=browser, daemon=True).start()
listener = socket.create_server((host, 1433))
print(f'SQLEXPRESS stand-in on {name} ({host}), port 1433', flush=True)
while True:
    threading.Thread(target=serve, args=(listener.accept()[0],), daemon=True).start()
