#!/usr/bin/env python3
"""A stand-in for Microsoft SQL Server, for running and testing the MsSql Entity Generator Tool
on a machine without one. It is not SQL Server: it speaks just enough TDS 7.4 for the
System.Data.SqlClient that Mono ships, and answers only the statements that MainForm sends, from
SQLite's own catalog. Each *.sql file in the databases folder is one database, named after the
file; its CREATE TABLE and CREATE VIEW statements are run into an in-memory SQLite database."""
import argparse, os, re, socketserver, sqlite3, struct, threading

COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # Latin1_General_CI_AS
INT_COLUMNS = {"dbid", "KEY_SEQ", "length", "IsIdentity"}
FIXED_LENGTHS = {"bigint": 8, "int": 4, "smallint": 2, "tinyint": 1, "bit": 1, "money": 8, "smallmoney": 4,
                 "datetime": 8, "smalldatetime": 4, "float": 8, "real": 4, "timestamp": 8, "uniqueidentifier": 16,
                 "text": 16, "ntext": 16, "image": 16, "sql_variant": 8016, "xml": -1}


class SqlError(Exception):
    def __init__(self, number, message, severity=16):
        Exception.__init__(self, message)
        self.number, self.severity = number, severity


def b_varchar(text):
    return bytes([len(text)]) + text.encode("utf-16-le")


def us_varchar(text):
    return struct.pack("<H", len(text)) + text.encode("utf-16-le")


def token(kind, body):
    return struct.pack("<BH", kind, len(body)) + body


def done(kind=0xFD, status=0, count=None):
    return struct.pack("<BHHQ", kind, status | (0x10 if count is not None else 0), 0, count or 0)


def error(e):
    return token(0xAA, struct.pack("<iBB", e.number, 1, e.severity) + us_varchar(str(e))
                 + b_varchar("stand-in") + b_varchar("") + struct.pack("<i", 1))


def result_set(columns, rows):
    meta = struct.pack("<BH", 0x81, len(columns))
    for name in columns:
        kind = b"\x26\x04" if name in INT_COLUMNS else b"\xE7" + struct.pack("<H", 8000) + COLLATION
        meta += struct.pack("<IH", 0, 1) + kind + b_varchar(name)
    for row in rows:
        meta += b"\xD1"
        for name, value in zip(columns, row):
            if name in INT_COLUMNS:
                meta += b"\x00" if value is None else struct.pack("<Bi", 4, value)
            elif value is None:
                meta += b"\xFF\xFF"
            else:
                text = str(value).encode("utf-16-le")
                meta += struct.pack("<H", len(text)) + text
    return meta


class Databases:
    def __init__(self, folder):
        self.lock = threading.Lock()
        self.all = {"master": sqlite3.connect(":memory:", check_same_thread=False)}
        for file in sorted(os.listdir(folder)):
            if file.endswith(".sql"):
                con = sqlite3.connect(":memory:", check_same_thread=False)
                with open(os.path.join(folder, file), encoding="utf-8") as f:
                    con.executescript(re.sub(r"(?im)^\s*GO\s*$", ";", f.read()))
                self.all[file[:-4]] = con

    def find(self, name):
        return next((n for n in self.all if n.lower() == name.lower()), None)

    def answer(self, database, sql, params):
        """Runs one statement that MainForm sends; returns (column names, rows)."""
        con, statement = self.all[database], " ".join(sql.split()).lower()
        table = params.get("@tablename")
        with self.lock:
            if statement == "exec sp_helpdb":
                return ["name", "dbid"], [(name, i + 1) for i, name in enumerate(self.all)]
            if statement == "exec sp_tables":
                rows = con.execute("select name, type from sqlite_master where type in ('table', 'view')").fetchall()
                rows = [(n, "SYSTEM TABLE" if n.startswith("sqlite_") else t.upper()) for n, t in rows]
                rows = sorted(rows + [("sqlite_master", "SYSTEM TABLE")], key=lambda r: (r[1], r[0]))
                return (["TABLE_QUALIFIER", "TABLE_OWNER", "TABLE_NAME", "TABLE_TYPE", "REMARKS"],
                        [(database, "dbo", name, kind, None) for name, kind in rows])
            info = con.execute("select name, type, pk from pragma_table_info(?)", (table,)).fetchall() if table else []
            if statement == "exec sp_pkeys @tablename" and table:
                keys = sorted((pk, name) for name, _, pk in info if pk)
                return (["TABLE_QUALIFIER", "TABLE_OWNER", "TABLE_NAME", "COLUMN_NAME", "KEY_SEQ", "PK_NAME"],
                        [(database, "dbo", table, name, pk, "PK_" + table) for pk, name in keys])
            if statement.startswith("select") and " from syscolumns a inner join systypes b " in statement and table:
                rows = []
                for name, declared, _ in info:
                    kind, size = re.match(r"\s*(\w*)\s*(?:\(\s*(\d+))?", declared.lower()).groups()
                    length = int(size) * (2 if kind.startswith("n") else 1) if size else FIXED_LENGTHS.get(kind, 0)
                    rows.append((name, kind, length, 1 if "identity" in declared.lower() else 0))
                return ["name", "type", "length", "IsIdentity"], sorted(rows, key=lambda r: -r[3])
        raise SqlError(2812, "The stand-in does not answer this statement: " + sql)


def rpc_parameters(data, pos):
    """Reads the NVARCHAR parameters of an RPC request, as Mono's SqlClient sends them: a list of (name, value)."""
    found = []
    while pos < len(data):
        length = data[pos]
        name = data[pos + 1:pos + 1 + 2 * length].decode("utf-16-le")
        pos += 2 + 2 * length
        if data[pos] != 0xE7:
            raise SqlError(8016, "The stand-in takes NVARCHAR parameters alone, not type 0x%02X." % data[pos])
        size, = struct.unpack_from("<H", data, pos + 8)
        value = None if size == 0xFFFF else data[pos + 10:pos + 10 + size].decode("utf-16-le")
        pos += 10 + size % 0xFFFF
        found.append((name, value))
    return found


class Connection(socketserver.BaseRequestHandler):
    def receive(self):
        """Reads one whole message: (packet type, payload), or None when the client has gone."""
        kind, payload, last = None, b"", False
        while not last:
            header = self.exactly(8)
            if header is None:
                return None
            kind, status, length = struct.unpack(">BBH", header[:4])
            payload += self.exactly(length - 8) or b""
            last = status & 1
        return kind, payload

    def exactly(self, count):
        data = b""
        while len(data) < count:
            chunk = self.request.recv(count - len(data))
            if not chunk:
                return None
            data += chunk
        return data

    def send(self, payload):
        step = self.packet_size - 8
        for number, start in enumerate(range(0, len(payload), step)):
            chunk = payload[start:start + step]
            last = start + step >= len(payload)
            self.request.sendall(struct.pack(">BBHHBB", 4, int(last), len(chunk) + 8, 0, (number + 1) % 256, 0) + chunk)

    def handle(self):
        self.packet_size, self.database = 4096, None
        while True:
            message = self.receive()
            if message is None:
                return
            kind, data = message
            if kind == 0x12:
                self.send(struct.pack(">BHHBHHB", 0, 11, 6, 1, 17, 1, 0xFF) + bytes([12, 0, 0, 0, 0, 0, 2]))
            elif kind == 0x10:
                if not self.login(data):
                    return
            elif kind == 0x06:
                self.send(done(status=0x20))
            elif self.database is None:
                return
            else:
                self.send(self.run(kind, data))

    def login(self, data):
        def field(at):
            offset, length = struct.unpack_from("<HH", data, at)
            return data[offset:offset + 2 * length]
        user = field(40).decode("utf-16-le")
        password = bytes((((b ^ 0xA5) << 4) & 0xF0) | ((b ^ 0xA5) >> 4) for b in field(44)).decode("utf-16-le")
        database = self.server.databases.find(field(68).decode("utf-16-le") or "master")
        self.packet_size = struct.unpack_from("<I", data, 8)[0] or 4096
        if (user, password) != (self.server.user, self.server.password):
            failure = SqlError(18456, "Login failed for user '%s'." % user, 14)
        elif database is None:
            failure = SqlError(4060, "Cannot open database requested by the login. The login failed.", 11)
        else:
            self.database = database
            self.send(token(0xAD, b"\x01\x74\x00\x00\x04" + b_varchar("SQL Server stand-in") + bytes([12, 0, 0, 0]))
                      + token(0xE3, b"\x07\x05" + COLLATION + b"\x00") + done())
            return True
        self.send(error(failure) + done(status=2))
        return False

    def run(self, kind, data):
        start, = struct.unpack_from("<I", data, 0)
        final = 0xFD
        try:
            if kind == 0x01:
                sql, params = data[start:].decode("utf-16-le"), {}
            elif kind == 0x03 and data[start:start + 4] == b"\xFF\xFF\x0A\x00":
                final, values = 0xFE, rpc_parameters(data, start + 6)
                sql, params = values[0][1], {name.lower(): value for name, value in values[2:]}
            else:
                raise SqlError(2812, "The stand-in takes SQL batches and sp_executesql alone.")
            columns, rows = self.server.databases.answer(self.database, sql, params)
            if final == 0xFE:
                return result_set(columns, rows) + done(0xFF, count=len(rows)) + b"\x79\x00\x00\x00\x00" + done(0xFE)
            return result_set(columns, rows) + done(count=len(rows))
        except SqlError as e:
            return error(e) + done(final, status=2)


def main():
    here = os.path.dirname(os.path.abspath(__file__))
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=1433)
    parser.add_argument("--databases", default=os.path.join(here, "databases"))
    parser.add_argument("--user", default="sa")
    parser.add_argument("--password", default="secret")
    args = parser.parse_args()
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    server = socketserver.ThreadingTCPServer(("127.0.0.1", args.port), Connection)
    server.daemon_threads = True
    server.databases, server.user, server.password = Databases(args.databases), args.user, args.password
    print("SQL Server stand-in on 127.0.0.1:%d, databases: %s" % (args.port, ", ".join(server.databases.all)), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
