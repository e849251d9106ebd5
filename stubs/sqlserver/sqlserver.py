#!/usr/bin/env python3
"""Stand-in for Microsoft SQL Server: speaks the TDS protocol as Mono's System.Data.SqlClient uses it
(prelogin without encryption, any login, SQL batches and sp_executesql calls) on 127.0.0.1 and keeps
each database, named in the login, as an SQLite file in a folder. The T-SQL that the licensing data
library sends is translated to SQLite and run there; results are typed as SQL Server types them.

usage: sqlserver.py PORT DATA_FOLDER
"""
import datetime
import decimal
import os
import re
import socketserver
import sqlite3
import struct
import sys

DATA_DIR = "."
EPOCH = datetime.datetime(1900, 1, 1)
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])
PACKET_SIZE = 4096

# result column types: name -> (TDS type, length)
INTN, BITN, FLTN, MONEYN, DATETIMN, NVARCHAR = 0x26, 0x68, 0x6D, 0x6E, 0x6F, 0xE7
RESULT_TYPES = {"INT": (INTN, 4), "INTEGER": (INTN, 4), "BIGINT": (INTN, 8), "SMALLINT": (INTN, 2),
                "TINYINT": (INTN, 1), "BIT": (BITN, 1), "MONEY": (MONEYN, 8), "DATETIME": (DATETIMN, 8),
                "FLOAT": (FLTN, 8), "REAL": (FLTN, 8)}


class SqlError(Exception):
    def __init__(self, message, number=50000):
        Exception.__init__(self, message)
        self.number = number


# ---------------------------------------------------------------- T-SQL to SQLite

def split_top(body):
    """Split a parenthesised list at its top-level commas."""
    items, depth, start = [], 0, 0
    for i, ch in enumerate(body):
        if ch == "(":
            depth += 1
        elif ch == ")":
            depth -= 1
        elif ch == "," and depth == 0:
            items.append(body[start:i].strip())
            start = i + 1
    items.append(body[start:].strip())
    return [item for item in items if item]


def column_name(item):
    return item.split()[0].strip("[]\"").upper()


def is_constraint(item):
    return item.split()[0].upper() in ("CONSTRAINT", "PRIMARY", "FOREIGN", "UNIQUE", "CHECK")


def translate_column(item):
    item = re.sub(r"\bINT\s+IDENTITY(\s*\(\s*\d+\s*,\s*\d+\s*\))?\s+PRIMARY\s+KEY",
                  "INTEGER PRIMARY KEY AUTOINCREMENT", item, flags=re.I)
    return re.sub(r"\bIDENTITY(\s*\(\s*\d+\s*,\s*\d+\s*\))?", "", item, flags=re.I)


def create_table_sql(name, items):
    """SQLite wants the table constraints after the columns."""
    columns = [translate_column(i) for i in items if not is_constraint(i)]
    constraints = [i for i in items if is_constraint(i)]
    return "CREATE TABLE %s (\n    %s)" % (name, ",\n    ".join(columns + constraints))


def parse_create_table(sql):
    m = re.match(r"\s*CREATE\s+TABLE\s+([\[\]\"\w]+)\s*\((.*)\)\s*$", sql, re.S | re.I)
    return m.group(1), split_top(m.group(2))


def translate(sql):
    """Translate one T-SQL statement; returns SQLite text, or a tuple naming a schema change."""
    text = sql.strip().rstrip(";")
    m = re.search(r"sys\.default_constraints.*WHERE\s+t\.name\s*=\s*'(\w+)'\s+AND\s+c\.name\s*=\s*'(\w+)'", text,
                  re.S | re.I)
    if m:
        return ("drop_default", m.group(1), m.group(2))
    if re.match(r"SET\s+\w+\s+(ON|OFF)$", text, re.I):
        return ("nothing",)
    if re.match(r"CREATE\s+TABLE", text, re.I):
        name, items = parse_create_table(text)
        return create_table_sql(name, items)
    m = re.match(r"CREATE\s+TRIGGER\s+(\w+)\s+ON\s+(\w+)\s+(?:AFTER|FOR)\s+(DELETE|INSERT|UPDATE)\s+AS\s+"
                 r"(?:SET\s+NOCOUNT\s+ON\s+)?(.*)$", text, re.S | re.I)
    if m:
        body = re.sub(r"\bIN\s*\(\s*SELECT\s+(\w+)\s+FROM\s+deleted\s*\)", r"= OLD.\1", m.group(4), flags=re.I)
        body = re.sub(r"\bIN\s*\(\s*SELECT\s+(\w+)\s+FROM\s+inserted\s*\)", r"= NEW.\1", body, flags=re.I)
        return "CREATE TRIGGER %s AFTER %s ON %s FOR EACH ROW BEGIN %s; END" % (
            m.group(1), m.group(3), m.group(2), body.strip())
    m = re.match(r"ALTER\s+TABLE\s+([\[\]\w]+)\s+ALTER\s+COLUMN\s+(.*)$", text, re.S | re.I)
    if m:
        return ("alter_column", m.group(1), m.group(2))
    m = re.match(r"ALTER\s+TABLE\s+([\[\]\w]+)\s+DROP\s+CONSTRAINT\s+(\w+)$", text, re.I)
    if m:
        return ("drop_constraint", m.group(1), m.group(2))
    m = re.match(r"ALTER\s+TABLE\s+([\[\]\w]+)\s+ADD\s+(?!COLUMN\b)(.*)$", text, re.S | re.I)
    if m:
        return "ALTER TABLE %s ADD COLUMN %s" % (m.group(1), m.group(2))
    text = re.sub(r"CREATE\s+(UNIQUE\s+)?(NON)?CLUSTERED\s+INDEX", lambda x: "CREATE %sINDEX" % (x.group(1) or ""),
                  text, flags=re.I)
    m = re.match(r"(INSERT\s+INTO\s+.*?\))\s*OUTPUT\s+INSERTED\.(\w+)\s+(VALUES\s*\(.*)$", text, re.S | re.I)
    if m:
        text = "%s %s RETURNING %s" % (m.group(1), m.group(3), m.group(2))
    text = re.sub(r"\bDateAdd\s*\(\s*(\w+)\s*,", r"DateAdd('\1',", text, flags=re.I)
    text = re.sub(r"@@IDENTITY", "last_insert_rowid()", text, flags=re.I)
    text = re.sub(r"\bINFORMATION_SCHEMA\.TABLES\b",
                  "(SELECT 'dbo' AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, name AS TABLE_NAME, "
                  "'BASE TABLE' AS TABLE_TYPE FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite%')",
                  text, flags=re.I)
    return text


def date_add(unit, number, value):
    if value is None or number is None:
        return None
    days = {"YEAR": 365.25, "YY": 365.25, "MONTH": 30.4375, "MM": 30.4375, "DAY": 1, "DD": 1, "D": 1,
            "HOUR": 1 / 24.0, "HH": 1 / 24.0, "MINUTE": 1 / 1440.0, "MI": 1 / 1440.0, "N": 1 / 1440.0,
            "SECOND": 1 / 86400.0, "SS": 1 / 86400.0, "S": 1 / 86400.0}
    return value + number * days[unit.upper()]


# ---------------------------------------------------------------- the database

class Database:
    def __init__(self, name):
        path = os.path.join(DATA_DIR, re.sub(r"[^\w.-]", "_", name) + ".sqlite")
        self.conn = sqlite3.connect(path, timeout=30, isolation_level=None)
        self.conn.execute("PRAGMA foreign_keys=ON")
        self.conn.create_function("DateAdd", 3, date_add)
        self.conn.create_function("isnull", 2, lambda a, b: b if a is None else a)
        self.column_types = None

    def types(self):
        if self.column_types is None:
            self.column_types = {}
            tables = self.conn.execute("SELECT name FROM sqlite_master WHERE type='table'").fetchall()
            for (table,) in tables:
                for row in self.conn.execute("PRAGMA table_info([%s])" % table):
                    self.column_types[row[1].upper()] = re.split(r"[\s(]", row[2].upper())[0]
        return self.column_types

    def run(self, sql, params):
        """Run a statement; returns (columns, rows, rowcount, command)."""
        action = translate(sql)
        if isinstance(action, tuple):
            getattr(self, action[0])(*action[1:])
            self.column_types = None
            return None, None, -1, 0
        try:
            cursor = self.conn.execute(action, params)
            rows = cursor.fetchall() if cursor.description else None
        except sqlite3.Error as e:
            raise SqlError("%s [%s]" % (e, action))
        command = {"INSERT": 0xC3, "DELETE": 0xC4, "UPDATE": 0xC5}.get(action.split()[0].upper(), 0xC1)
        if re.match(r"\s*(CREATE|ALTER|DROP)\b", action, re.I):
            self.column_types = None
            return None, None, -1, 0
        if rows is not None:
            columns = [self.column_type(d[0], i, rows) for i, d in enumerate(cursor.description)]
            return columns, rows, len(rows) if command == 0xC1 else cursor.rowcount, command
        return None, None, cursor.rowcount, command

    def column_type(self, name, index, rows):
        declared = self.types().get(name.upper())
        if declared not in RESULT_TYPES:
            values = [r[index] for r in rows if r[index] is not None]
            value = values[0] if values else None
            if isinstance(value, int):
                declared = "INT" if all(-2 ** 31 <= v < 2 ** 31 for v in values) else "BIGINT"
            elif isinstance(value, float):
                declared = "FLOAT"
            else:
                declared = "NVARCHAR"
        return name, declared

    def rebuild(self, table, change):
        """Change a table's definition by copying it into a new table, as SQLite's ALTER TABLE can't."""
        found = self.conn.execute("SELECT name, sql FROM sqlite_master WHERE type='table' AND name=? COLLATE NOCASE",
                                  (table.strip("[]"),)).fetchone()
        if found is None:
            raise SqlError("Cannot find the object \"%s\"." % table, 4902)
        name, sql = found
        extras = [r[0] for r in self.conn.execute(
            "SELECT sql FROM sqlite_master WHERE type IN ('index','trigger') AND tbl_name=? AND sql IS NOT NULL",
            (name,))]
        items = change(parse_create_table(sql)[1])
        columns = ", ".join("[%s]" % r[1] for r in self.conn.execute("PRAGMA table_info([%s])" % name))
        self.conn.execute("PRAGMA foreign_keys=OFF")
        self.conn.execute("PRAGMA legacy_alter_table=ON")
        try:
            self.conn.execute("BEGIN")
            self.conn.execute(create_table_sql("[__rebuild]", items))
            self.conn.execute("INSERT INTO [__rebuild] (%s) SELECT %s FROM [%s]" % (columns, columns, name))
            self.conn.execute("DROP TABLE [%s]" % name)
            self.conn.execute("ALTER TABLE [__rebuild] RENAME TO [%s]" % name)
            for extra in extras:
                self.conn.execute(extra)
            self.conn.execute("COMMIT")
        except sqlite3.Error as e:
            self.conn.execute("ROLLBACK")
            raise SqlError(str(e))
        finally:
            self.conn.execute("PRAGMA legacy_alter_table=OFF")
            self.conn.execute("PRAGMA foreign_keys=ON")

    def alter_column(self, table, definition):
        column = column_name(definition)
        self.rebuild(table, lambda items: [definition if not is_constraint(i) and column_name(i) == column else i
                                           for i in items])

    def drop_default(self, table, column):
        pattern = r"\s+DEFAULT\s+(\([^)]*\)|'[^']*'|[-+\w.]+)"
        self.rebuild(table, lambda items: [re.sub(pattern, "", i, flags=re.I)
                                           if not is_constraint(i) and column_name(i) == column.upper() else i
                                           for i in items])

    def drop_constraint(self, table, constraint):
        def change(items):
            kept = [i for i in items if not re.match(r"CONSTRAINT\s+%s\b" % constraint, i, re.I)]
            if len(kept) == len(items):
                raise SqlError("'%s' is not a constraint." % constraint, 3728)
            return kept
        self.rebuild(table, change)


# ---------------------------------------------------------------- TDS encoding

def b_varchar(text):
    data = text.encode("utf-16-le")
    return bytes([len(text)]) + data


def us_varchar(text):
    return struct.pack("<H", len(text)) + text.encode("utf-16-le")


def token_done(token, status, command, count):
    return struct.pack("<BHHQ", token, status, command, max(count, 0))


def token_error(message, number):
    body = (struct.pack("<iBB", number, 1, 16) + us_varchar(message[:4000]) + b_varchar("sqlserver-stand-in")
            + b_varchar("") + struct.pack("<i", 1))
    return struct.pack("<BH", 0xAA, len(body)) + body


def token_envchange(kind, new, old):
    body = bytes([kind]) + new + old
    return struct.pack("<BH", 0xE3, len(body)) + body


def colmetadata(columns):
    out = struct.pack("<BH", 0x81, len(columns))
    for name, declared in columns:
        out += struct.pack("<IH", 0, 0x01 | 0x08)  # user type, flags: nullable, updateable unknown
        if declared in RESULT_TYPES:
            out += bytes(RESULT_TYPES[declared])
        else:
            out += struct.pack("<BH", NVARCHAR, 0xFFFF) + COLLATION
        out += b_varchar(name)
    return out


def encode_value(declared, value):
    if declared not in RESULT_TYPES:
        if value is None:
            return b"\xff" * 8
        if isinstance(value, bytes):
            value = value.decode("utf-8", "replace")
        data = str(value).encode("utf-16-le")
        out = struct.pack("<Q", len(data))
        if data:
            out += struct.pack("<I", len(data)) + data
        return out + struct.pack("<I", 0)
    tds_type, length = RESULT_TYPES[declared]
    if value is None:
        return b"\x00"
    if tds_type == INTN:
        return bytes([length]) + int(value).to_bytes(length, "little", signed=length > 1)
    if tds_type == BITN:
        return b"\x01" + (b"\x01" if value else b"\x00")
    if tds_type == FLTN:
        return b"\x08" + struct.pack("<d", float(value))
    if tds_type == MONEYN:
        cents = int(round(decimal.Decimal(str(value)) * 10000))
        return b"\x08" + struct.pack("<iI", cents >> 32, cents & 0xFFFFFFFF)
    days = to_days(value)
    whole = int(days // 1)
    ticks = int(round((days - whole) * 86400 * 300))
    if ticks >= 86400 * 300:
        whole, ticks = whole + 1, 0
    return b"\x08" + struct.pack("<iI", whole, ticks)


def to_days(value):
    if isinstance(value, str):
        value = datetime.datetime.fromisoformat(value)
    if isinstance(value, datetime.datetime):
        return (value - EPOCH).total_seconds() / 86400.0
    return float(value)


def result_tokens(result, in_proc):
    columns, rows, count, command = result
    done = 0xFF if in_proc else 0xFD
    out = b""
    if columns is not None:
        out += colmetadata(columns)
        for row in rows:
            out += b"\xd1" + b"".join(encode_value(c[1], v) for c, v in zip(columns, row))
    status = 0x10 if count >= 0 else 0
    return out + token_done(done, status | (0x01 if in_proc else 0), command, count)


# ---------------------------------------------------------------- TDS decoding

class Reader:
    def __init__(self, data, pos=0):
        self.data, self.pos = data, pos

    def take(self, n):
        chunk = self.data[self.pos:self.pos + n]
        self.pos += n
        return chunk

    def unpack(self, fmt):
        return struct.unpack(fmt, self.take(struct.calcsize(fmt)))[0]

    def plp(self):
        total = self.unpack("<Q")
        if total == 0xFFFFFFFFFFFFFFFF:
            return None
        data = b""
        while True:
            size = self.unpack("<I")
            if size == 0:
                return data
            data += self.take(size)

    def value(self):
        """Read a parameter's TYPE_INFO and value."""
        tds_type = self.unpack("<B")
        fixed = {0x30: ("<B", 1), 0x32: ("<B", 1), 0x34: ("<h", 2), 0x38: ("<i", 4), 0x7F: ("<q", 8),
                 0x3E: ("<d", 8), 0x3B: ("<f", 4)}
        if tds_type in fixed:
            value = self.unpack(fixed[tds_type][0])
            return bool(value) if tds_type == 0x32 else value
        if tds_type == 0x3D:
            return self.datetime(8)
        if tds_type in (0x26, 0x68, 0x6D, 0x6E, 0x6F, 0x24):
            self.take(1)
            size = self.unpack("<B")
            if size == 0:
                return None
            if tds_type == 0x26:
                return int.from_bytes(self.take(size), "little", signed=True)
            if tds_type == 0x68:
                return bool(self.take(size)[0])
            if tds_type == 0x6D:
                return struct.unpack("<d" if size == 8 else "<f", self.take(size))[0]
            if tds_type == 0x6E:
                if size == 8:
                    high, low = struct.unpack("<iI", self.take(8))
                    cents = high << 32 | low
                else:
                    cents = struct.unpack("<i", self.take(4))[0]
                return float(decimal.Decimal(cents) / 10000)
            if tds_type == 0x6F:
                return self.datetime(size)
            return self.take(size).hex()
        if tds_type in (0x6A, 0x6C):
            self.take(1)
            self.take(1)
            scale = self.unpack("<B")
            size = self.unpack("<B")
            if size == 0:
                return None
            sign = self.unpack("<B")
            magnitude = int.from_bytes(self.take(size - 1), "little")
            number = decimal.Decimal(magnitude).scaleb(-scale)
            return float(number if sign else -number)
        if tds_type in (0xE7, 0xEF, 0xA7, 0xAF, 0xA5, 0xAD):
            max_length = self.unpack("<H")
            if tds_type in (0xE7, 0xEF, 0xA7, 0xAF):
                self.take(5)
            if max_length == 0xFFFF:
                data = self.plp()
            else:
                size = self.unpack("<H")
                data = None if size == 0xFFFF else self.take(size)
            if data is None or tds_type in (0xA5, 0xAD):
                return data
            return data.decode("utf-16-le" if tds_type in (0xE7, 0xEF) else "latin-1")
        if tds_type in (0x63, 0x23):
            self.take(4)
            self.take(5)
            size = self.unpack("<i")
            return None if size < 0 else self.take(size).decode("utf-16-le" if tds_type == 0x63 else "latin-1")
        raise SqlError("Parameter type 0x%02X is not supported by the stand-in" % tds_type)

    def datetime(self, size):
        if size == 4:
            days, minutes = struct.unpack("<HH", self.take(4))
            return days + minutes / 1440.0
        days, ticks = struct.unpack("<iI", self.take(8))
        return days + ticks / (86400.0 * 300)


def skip_all_headers(data):
    return struct.unpack("<I", data[:4])[0] if len(data) >= 4 else 0


# ---------------------------------------------------------------- the server

class Handler(socketserver.BaseRequestHandler):
    def receive(self):
        message, packet_type = b"", None
        while True:
            header = self.recv_exact(8)
            if header is None:
                return None, None
            packet_type, status, length = struct.unpack(">BBH", header[:4])
            message += self.recv_exact(length - 8) or b""
            if status & 0x01:
                return packet_type, message

    def recv_exact(self, n):
        data = b""
        while len(data) < n:
            chunk = self.request.recv(n - len(data))
            if not chunk:
                return None
            data += chunk
        return data

    def send(self, payload, packet_type=0x04):
        size = PACKET_SIZE - 8
        chunks = [payload[i:i + size] for i in range(0, len(payload), size)] or [b""]
        for number, chunk in enumerate(chunks):
            last = number == len(chunks) - 1
            header = struct.pack(">BBHHBB", packet_type, 0x01 if last else 0x00, len(chunk) + 8, 0x33,
                                 (number + 1) % 256, 0)
            self.request.sendall(header + chunk)

    def handle(self):
        self.database = None
        while True:
            packet_type, message = self.receive()
            if packet_type is None:
                return
            if packet_type == 0x12:
                self.send(self.prelogin())
            elif packet_type == 0x10:
                self.send(self.login(message))
            elif packet_type == 0x01:
                text = message[skip_all_headers(message):].decode("utf-16-le")
                self.send(self.execute(text, {}, False))
            elif packet_type == 0x03:
                self.send(self.rpc(message))
            elif packet_type == 0x06:
                self.send(token_done(0xFD, 0x20, 0, 0))
            else:
                self.send(token_done(0xFD, 0, 0, 0))

    def prelogin(self):
        options = [(0x00, b"\x0b\x00\x0b\xb8\x00\x00"), (0x01, b"\x02"), (0x02, b"\x00"), (0x03, b""),
                   (0x04, b"\x00")]
        offset = len(options) * 5 + 1
        head, body = b"", b""
        for kind, data in options:
            head += struct.pack(">BHH", kind, offset + len(body), len(data))
            body += data
        return head + b"\xff" + body

    def login(self, message):
        offset, length = struct.unpack("<HH", message[68:72])
        name = message[offset:offset + length * 2].decode("utf-16-le") or "master"
        self.database = Database(name)
        ack = b"\x01" + bytes([0x74, 0x00, 0x00, 0x04]) + b_varchar("SQL Server stand-in") + b"\x0b\x00\x0b\xb8"
        return (token_envchange(1, b_varchar(name), b_varchar("master"))
                + token_envchange(7, bytes([5]) + COLLATION, b"\x00")
                + token_envchange(4, b_varchar(str(PACKET_SIZE)), b_varchar(str(PACKET_SIZE)))
                + struct.pack("<BH", 0xAD, len(ack)) + ack
                + token_done(0xFD, 0, 0, 0))

    def rpc(self, message):
        reader = Reader(message, skip_all_headers(message))
        name_length = reader.unpack("<H")
        if name_length == 0xFFFF:
            proc = reader.unpack("<H")
        else:
            proc = reader.take(name_length * 2).decode("utf-16-le").lower()
        reader.take(2)
        if proc not in (10, "sp_executesql"):
            return token_error("Only sp_executesql is supported by the stand-in", 2812) + \
                token_done(0xFE, 0x02, 0, 0)
        values = []
        try:
            while reader.pos < len(reader.data):
                name = reader.take(reader.unpack("<B") * 2).decode("utf-16-le")
                reader.take(1)
                values.append((name, reader.value()))
        except SqlError as e:
            return token_error(str(e), e.number) + token_done(0xFE, 0x02, 0, 0)
        params = {name.lstrip("@"): value for name, value in values[2:]}
        return self.execute(values[0][1], params, True)

    def execute(self, text, params, in_proc):
        try:
            out = result_tokens(self.database.run(text, params), in_proc)
        except SqlError as e:
            error = token_error(str(e), e.number)
            return error + (token_done(0xFE, 0x02, 0, 0) if in_proc else token_done(0xFD, 0x02, 0, 0))
        if in_proc:
            out += struct.pack("<Bi", 0x79, 0) + token_done(0xFE, 0, 0, 0)
        return out


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


def main():
    global DATA_DIR
    port, DATA_DIR = int(sys.argv[1]), sys.argv[2]
    os.makedirs(DATA_DIR, exist_ok=True)
    with Server(("127.0.0.1", port), Handler) as server:
        print("SQL Server stand-in on 127.0.0.1:%d, databases in %s" % (port, DATA_DIR), flush=True)
        server.serve_forever()


if __name__ == "__main__":
    main()
