#!/usr/bin/env python3
"""Stand-in for Microsoft SQL Server, for the setup's own SQL under Mono's SqlClient.

It speaks TDS 7.4 without TLS on 127.0.0.1 and keeps each database as a SQLite file in the
data folder; master.db holds the logins and the databases with their collations. It runs the
small part of T-SQL that the setup, its scripts and its tests send (see README.md).

python3 sqlserver.py --port 14330 --data DIR --sa-password PW [--version 8.00.2039]
                     [--collation SQL_Latin1_General_CP1_CI_AS]
"""
import argparse
import os
import re
import socketserver
import sqlite3
import struct
import threading
import uuid

COLLATIONS = [
    ("SQL_Latin1_General_CP1_CI_AS", "Latin1-General, case-insensitive, accent-sensitive"),
    ("SQL_Latin1_General_CP1_CS_AS", "Latin1-General, case-sensitive, accent-sensitive"),
    ("Latin1_General_CI_AS", "Latin1-General, case-insensitive, accent-sensitive"),
    ("Latin1_General_BIN", "Latin1-General, binary sort"),
    ("French_CI_AS", "French, case-insensitive, accent-sensitive"),
    ("German_PhoneBook_CI_AS", "German-PhoneBook, case-insensitive, accent-sensitive"),
]
COLLATION_BYTES = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # LCID 0x409, CI, AS, sort 52
OPTS = None
LOCK = threading.Lock()


class SqlError(Exception):
    def __init__(self, number, message):
        Exception.__init__(self, message)
        self.number = number


# Declared types reach the result sets through SQLite's decltype converters.
class Typed:
    def __init__(self, kind, value):
        self.kind, self.value = kind, value


for _name in ("int", "integer"):
    sqlite3.register_converter(_name, lambda b: Typed("int", int(b)))
sqlite3.register_converter("bigint", lambda b: Typed("bigint", int(b)))
sqlite3.register_converter("bit", lambda b: Typed("bit", int(b)))
for _name in ("nvarchar", "ntext", "sysname", "nchar", "varchar", "text"):
    sqlite3.register_converter(_name, lambda b: b.decode("utf-8"))


def version():
    """--version as numbers: major, minor, build."""
    return [int(p) for p in OPTS.version.split(".")]


def db_path(name):
    return os.path.join(OPTS.data, name.lower() + ".db")


def open_db(name):
    conn = sqlite3.connect(db_path(name), isolation_level=None, timeout=30,
                           detect_types=sqlite3.PARSE_DECLTYPES, check_same_thread=False)
    conn.executescript(
        "CREATE TABLE IF NOT EXISTS sysprocs (name nvarchar PRIMARY KEY, params nvarchar, body nvarchar);"
        "CREATE TABLE IF NOT EXISTS sysusers (name nvarchar PRIMARY KEY);"
        "CREATE TABLE IF NOT EXISTS sysmembers (role nvarchar, member nvarchar);"
        "CREATE VIEW IF NOT EXISTS sysobjects AS SELECT name, 'U' AS type FROM sqlite_master "
        "WHERE type = 'table' AND name NOT LIKE 'sys%' AND name NOT LIKE 'sqlite%' "
        "UNION ALL SELECT name, 'P' FROM sysprocs;"
        "CREATE TEMP TABLE helpcollations (name nvarchar, description nvarchar);")
    conn.executemany("INSERT INTO temp.helpcollations VALUES (?, ?)", COLLATIONS)
    if name.lower() != "master":
        conn.execute("ATTACH DATABASE ? AS master", (db_path("master"),))
    return conn


def init_master():
    conn = open_db("master")
    conn.executescript(
        "CREATE TABLE IF NOT EXISTS syslogins (name nvarchar PRIMARY KEY, sid nvarchar, password nvarchar,"
        " isntname bit, dbname nvarchar);"
        "CREATE TABLE IF NOT EXISTS sysdatabases (name nvarchar PRIMARY KEY, collation nvarchar);")
    conn.execute("INSERT OR IGNORE INTO sysdatabases VALUES ('master', ?)", (OPTS.collation,))
    conn.execute("INSERT OR REPLACE INTO syslogins VALUES ('sa', ?, ?, 0, 'master')",
                 (uuid.uuid4().hex, OPTS.sa_password))
    conn.close()


# --- T-SQL text ---------------------------------------------------------------------------

def scan(sql):
    """Yields (kind, text): kind 'str' for a quoted literal (N prefix kept), else 'code'."""
    i, n, start = 0, len(sql), 0
    while i < n:
        c = sql[i]
        if c == "'" or (c in "Nn" and i + 1 < n and sql[i + 1] == "'" and (i == 0 or not (sql[i - 1].isalnum() or sql[i - 1] in "_@"))):
            if i > start:
                yield "code", sql[start:i]
            j = i + (2 if c != "'" else 1)
            while j < n:
                if sql[j] == "'":
                    if j + 1 < n and sql[j + 1] == "'":
                        j += 2
                        continue
                    break
                j += 1
            yield "str", sql[i:j + 1]
            i = start = j + 1
        elif c == "-" and sql.startswith("--", i):
            if i > start:
                yield "code", sql[start:i]
            j = sql.find("\n", i)
            i = start = n if j < 0 else j
        else:
            i += 1
    if start < n:
        yield "code", sql[start:]


def literal(text):
    return text[text.index("'") + 1:-1].replace("''", "'")


def split(sql, separators):
    """Splits on the separators where they stand outside parentheses and literals."""
    parts, cur, depth = [], [], 0
    for kind, text in scan(sql):
        if kind == "str":
            cur.append(text)
            continue
        for c in text:
            depth += (c == "(") - (c == ")")
            if depth == 0 and c in separators:
                parts.append("".join(cur))
                cur = []
            else:
                cur.append(c)
    parts.append("".join(cur))
    return [p.strip() for p in parts if p.strip()]


def to_sqlite(sql):
    out = []
    for kind, text in scan(sql):
        if kind == "str":
            out.append(text[text.index("'"):])
            continue
        text = re.sub(r"\b(?:big)?int\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)", "INTEGER PRIMARY KEY AUTOINCREMENT", text, flags=re.I)
        text = re.sub(r"SCOPE_IDENTITY\s*\(\s*\)", "last_insert_rowid()", text, flags=re.I)
        text = re.sub(r"::fn_helpcollations\s*\(\s*\)", "helpcollations", text, flags=re.I)
        text = re.sub(r"\[(\w+)\]", r'"\1"', text)
        text = re.sub(r"@(@?)(\w+)", lambda m: ":" + ("g_" if m.group(1) else "v_") + m.group(2), text)
        out.append(text)
    joined = "".join(out)
    return re.sub(r"SERVERPROPERTY\s*\(\s*'Collation'\s*\)", "'" + OPTS.collation + "'", joined, flags=re.I)


def bind(variables):
    return {("g_" + k[2:] if k.startswith("@@") else "v_" + k[1:]): v for k, v in variables.items()}


def matching_paren(text, start):
    depth = 0
    for kind, part in scan(text[start:]):
        if kind == "str":
            start += len(part)
            continue
        for c in part:
            depth += (c == "(") - (c == ")")
            start += 1
            if depth == 0:
                return start
    raise SqlError(102, "Incorrect syntax near '('.")


# --- a session ------------------------------------------------------------------------------

class Session:
    def __init__(self, database):
        self.home = database
        self.db, self.conn = None, None
        self.use(database)

    def use(self, name):
        if not os.path.exists(db_path(name)):
            raise SqlError(911, "Database '%s' does not exist. Make sure that the name is entered correctly." % name)
        if self.conn is not None:
            self.conn.close()
        self.conn = open_db(name)
        self.db = name

    # Runs SQL that names master's tables as master.x, which is main when master is current.
    def master(self, sql, args=()):
        if self.db.lower() == "master":
            sql = sql.replace("master.", "")
        return self.conn.execute(sql, args)

    # Runs a batch; results is a list of (columns, rows, rowcount) with columns None for no set.
    def run_batch(self, sql, variables, results, errors):
        stripped = "".join(t for k, t in scan(sql)).strip()
        if re.match(r"CREATE\s+PROC", stripped, re.I):
            statements = [stripped]
        else:
            statements = split(sql, ";\n")
        for i, stmt in enumerate(statements):
            try:
                self.execute(stmt, variables, results, first=i == 0)
            except SqlError as e:
                errors.append((len(results), e.number, str(e)))
                results.append((None, None, None))
            except sqlite3.Error as e:
                errors.append((len(results), 102, "Incorrect syntax or failed statement: %s" % e))
                results.append((None, None, None))

    def execute(self, stmt, variables, results, first=False):
        m = re.match(r"USE\s+\[?(\w+)\]?$", stmt, re.I)
        if m:
            self.use(m.group(1))
            return results.append((None, None, None))
        m = re.match(r"CREATE\s+DATABASE\s+(\w+)(?:\s+COLLATE\s+(\w+))?$", stmt, re.I)
        if m:
            return results.append(self.create_database(m.group(1), m.group(2) or OPTS.collation))
        m = re.match(r"DROP\s+DATABASE\s+(\w+)$", stmt, re.I)
        if m:
            return results.append(self.drop_database(m.group(1)))
        m = re.match(r"CREATE\s+PROC(?:EDURE)?\s+(\w+)\s*(.*?)\s+AS\s+(.*)$", stmt, re.I | re.S)
        if m:
            params = m.group(2).strip()
            if params.startswith("("):
                params = params[1:-1]
            try:
                self.conn.execute("INSERT INTO sysprocs VALUES (?, ?, ?)", (m.group(1), params, m.group(3)))
            except sqlite3.IntegrityError:
                raise SqlError(2714, "There is already an object named '%s' in the database." % m.group(1))
            return results.append((None, None, None))
        m = re.match(r"DROP\s+PROC(?:EDURE)?\s+(\w+)$", stmt, re.I)
        if m:
            if self.conn.execute("DELETE FROM sysprocs WHERE name = ?", (m.group(1),)).rowcount == 0:
                raise SqlError(3701, "Cannot drop the procedure '%s', because it does not exist." % m.group(1))
            return results.append((None, None, None))
        m = re.match(r"IF\s+", stmt, re.I)
        if m:
            cond_start = m.end()
            if stmt[cond_start] == "(":
                end = matching_paren(stmt, cond_start)
            else:
                c = re.match(r"(NOT\s+)?EXISTS\s*", stmt[cond_start:], re.I)
                if not c:
                    raise SqlError(102, "Incorrect syntax near 'IF'.")
                end = matching_paren(stmt, cond_start + c.end())
            cond = stmt[cond_start:end]
            row = self.conn.execute("SELECT CASE WHEN %s THEN 1 ELSE 0 END" % to_sqlite(cond), bind(variables)).fetchone()
            if row[0]:
                return self.execute(stmt[end:].strip(), variables, results)
            return results.append((None, None, None))
        m = re.match(r"DECLARE\s+(.*)$", stmt, re.I | re.S)
        if m:
            for decl in split(m.group(1), ","):
                variables[decl.split()[0]] = None
            return results.append((None, None, None))
        m = re.match(r"SET\s+(@@?\w+)\s*=\s*(.*)$", stmt, re.I | re.S)
        if m:
            self.require(m.group(1), variables)
            value = self.conn.execute("SELECT " + to_sqlite(m.group(2)), bind(variables)).fetchone()[0]
            variables[m.group(1)] = value.value if isinstance(value, Typed) else value
            return results.append((None, None, None))
        m = re.match(r"(EXEC(?:UTE)?\s+)?(\w+)\s*(.*)$", stmt, re.I | re.S)
        if m and (m.group(1) or (first and self.procedure(m.group(2)) is not None)):
            return self.exec_proc(m.group(2), m.group(3), variables, results)
        if re.match(r"(CREATE\s+(TABLE|(UNIQUE\s+)?INDEX)|INSERT|UPDATE|DELETE|SELECT)\b", stmt, re.I):
            for name in re.findall(r"@@?\w+", "".join(t for k, t in scan(stmt) if k == "code")):
                self.require(name, variables)
            cur = self.conn.execute(to_sqlite(stmt), bind(variables))
            if cur.description and stmt[:6].upper() == "SELECT":
                rows = [list(r) for r in cur.fetchall()]
                return results.append(([d[0] for d in cur.description], rows, len(rows)))
            return results.append((None, None, cur.rowcount if cur.rowcount >= 0 else None))
        raise SqlError(102, "Incorrect syntax near '%s'." % stmt.split()[0])

    def require(self, name, variables):
        if name not in variables:
            raise SqlError(137, 'Must declare the scalar variable "%s".' % name)

    def create_database(self, name, collation):
        if collation.lower() not in [c[0].lower() for c in COLLATIONS]:
            raise SqlError(448, "Invalid collation '%s'." % collation)
        with LOCK:
            if os.path.exists(db_path(name)):
                raise SqlError(1801, "Database '%s' already exists. Choose a different database name." % name)
            open_db(name).close()
            self.master("INSERT INTO master.sysdatabases VALUES (?, ?)", (name, collation))
        return None, None, None

    def drop_database(self, name):
        with LOCK:
            if name.lower() == "master" or not os.path.exists(db_path(name)):
                raise SqlError(3701, "Cannot drop the database '%s', because it does not exist or you do not have permission." % name)
            if self.db.lower() == name.lower():
                raise SqlError(3702, "Cannot drop database \"%s\" because it is currently in use." % name)
            os.remove(db_path(name))
            self.master("DELETE FROM master.sysdatabases WHERE name = ?", (name,))
        return None, None, None

    def procedure(self, name):
        if name.lower() in SYSTEM_PROCS:
            return SYSTEM_PROCS[name.lower()]
        return self.conn.execute("SELECT params, body FROM sysprocs WHERE name = ?", (name,)).fetchone()

    # Arguments as (name or None, value, output variable or None).
    def parse_args(self, text, variables):
        args = []
        for arg in split(text, ","):
            m = re.match(r"(?:(@\w+)\s*=\s*)?(.*?)(\s+OUT(?:PUT)?)?$", arg, re.I | re.S)
            value, out = m.group(2).strip(), None
            if value.startswith("@"):
                self.require(value, variables)
                out = value if m.group(3) else None
                value = variables[value]
            elif "'" in value:
                value = literal(value)
            elif re.match(r"-?\d+$", value):
                value = int(value)
            elif value.upper() == "NULL":
                value = None
            args.append((m.group(1), value, out))
        return args

    def exec_proc(self, name, argtext, variables, results):
        proc = self.procedure(name)
        if proc is None:
            raise SqlError(2812, "Could not find stored procedure '%s'." % name)
        args = self.parse_args(argtext, variables)
        if callable(proc):
            return proc(self, [a[1] for a in args], results)
        params = []
        for p in split(proc[0], ","):
            words = p.split()
            params.append((words[0], words[-1].upper() in ("OUT", "OUTPUT")))
        local = {p[0]: None for p in params}
        for i, (pname, value, out) in enumerate(args):
            key = pname if pname else params[i][0]
            if key not in local:
                raise SqlError(8145, "%s is not a parameter for procedure %s." % (key, name))
            local[key] = value
        inner = []
        errors = []
        self.run_batch(proc[1], local, inner, errors)
        if errors:
            raise SqlError(errors[0][1], errors[0][2])
        results.extend(r for r in inner if r[0] is not None)
        for pname, value, out in args:
            if out:
                variables[out] = local[pname]
        results.append((None, None, None))

    # System procedures, done on the stand-in's own tables.
    def sp_databases(self, args, results):
        rows = [[r[0], os.path.getsize(db_path(r[0])) // 1024, None]
                for r in self.master("SELECT name FROM master.sysdatabases ORDER BY name")]
        results.append((["DATABASE_NAME", "DATABASE_SIZE", "REMARKS"], rows, len(rows)))

    def xp_msver(self, args, results):
        major, minor, build = version()
        rows = [[2, "ProductVersion", major * 65536 + minor, OPTS.version]]
        results.append((["Index", "Name", "Internal_Value", "Character_Value"], rows, 1))

    def sp_addlogin(self, args, results):
        login, password, dbname = (args + [None, None, "master"])[:3]
        try:
            self.master("INSERT INTO master.syslogins VALUES (?, ?, ?, 0, ?)", (login, uuid.uuid4().hex, password or "", dbname))
        except sqlite3.IntegrityError:
            raise SqlError(15025, "The server principal '%s' already exists." % login)
        results.append((None, None, None))

    def sp_grantlogin(self, args, results):
        self.master("INSERT OR IGNORE INTO master.syslogins VALUES (?, ?, NULL, 1, 'master')", (args[0], uuid.uuid4().hex))
        results.append((None, None, None))

    def sp_droplogin(self, args, results):
        if self.master("DELETE FROM master.syslogins WHERE name = ?", (args[0],)).rowcount == 0:
            raise SqlError(15007, "'%s' is not a valid login or you do not have permission." % args[0])
        results.append((None, None, None))

    def sp_grantdbaccess(self, args, results):
        if not self.master("SELECT 1 FROM master.syslogins WHERE name = ?", (args[0],)).fetchone():
            raise SqlError(15007, "'%s' is not a valid login or you do not have permission." % args[0])
        try:
            self.conn.execute("INSERT INTO main.sysusers VALUES (?)", (args[0],))
        except sqlite3.IntegrityError:
            raise SqlError(15023, "User, group, or role '%s' already exists in the current database." % args[0])
        results.append((None, None, None))

    def sp_revokedbaccess(self, args, results):
        if self.conn.execute("DELETE FROM main.sysusers WHERE name = ?", (args[0],)).rowcount == 0:
            raise SqlError(15008, "User '%s' does not exist in the current database." % args[0])
        self.conn.execute("DELETE FROM main.sysmembers WHERE member = ?", (args[0],))
        results.append((None, None, None))

    def sp_addrolemember(self, args, results):
        if not self.conn.execute("SELECT 1 FROM main.sysusers WHERE name = ?", (args[1],)).fetchone():
            raise SqlError(15410, "User or role '%s' does not exist in this database." % args[1])
        self.conn.execute("INSERT INTO main.sysmembers VALUES (?, ?)", (args[0], args[1]))
        results.append((None, None, None))

    def sp_droprolemember(self, args, results):
        self.conn.execute("DELETE FROM main.sysmembers WHERE role = ? AND member = ?", (args[0], args[1]))
        results.append((None, None, None))


SYSTEM_PROCS = {name: getattr(Session, name) for name in (
    "sp_databases", "xp_msver", "sp_addlogin", "sp_grantlogin", "sp_droplogin", "sp_grantdbaccess",
    "sp_revokedbaccess", "sp_addrolemember", "sp_droprolemember")}


# --- TDS --------------------------------------------------------------------------------------

def b_varchar(s):
    return bytes([len(s)]) + s.encode("utf-16-le")


def us_varchar(s):
    return struct.pack("<H", len(s)) + s.encode("utf-16-le")


def done(token, status, count, select=False):
    # CurCmd: the client counts rows affected only for what is not a SELECT (0xC1).
    return struct.pack("<BHHQ", token, status | (0x10 if count is not None else 0), 0xC1 if select else 0xC3, count or 0)


def error_token(number, message, klass=16):
    body = struct.pack("<iBB", number, 1, klass) + us_varchar(message) + b_varchar("SQLSTUB") + b_varchar("") + struct.pack("<i", 1)
    return struct.pack("<BH", 0xAA, len(body)) + body


def env_change(kind, new, old):
    if kind == 7:
        body = bytes([kind, len(new)]) + new + bytes([len(old)]) + old
    else:
        body = bytes([kind]) + b_varchar(new) + b_varchar(old)
    return struct.pack("<BH", 0xE3, len(body)) + body


def column_kind(values):
    for v in values:
        if isinstance(v, Typed):
            return v.kind
        if isinstance(v, bool):
            return "bit"
        if isinstance(v, int):
            return "int" if -2 ** 31 <= v < 2 ** 31 else "bigint"
        if v is not None:
            return "nvarchar"
    return "nvarchar"


def result_set(columns, rows):
    kinds = [column_kind([r[i] for r in rows]) for i in range(len(columns))]
    out = bytearray(struct.pack("<BH", 0x81, len(columns)))
    for name, kind in zip(columns, kinds):
        out += struct.pack("<IH", 0, 0x09)  # nullable, updateable unknown
        if kind == "nvarchar":
            out += bytes([0xE7]) + struct.pack("<H", 0xFFFF) + COLLATION_BYTES
        elif kind == "bit":
            out += bytes([0x68, 1])
        else:
            out += bytes([0x26, 8 if kind == "bigint" else 4])
        out += b_varchar(name)
    for row in rows:
        out.append(0xD1)
        for value, kind in zip(row, kinds):
            if isinstance(value, Typed):
                value = value.value
            if kind == "nvarchar":
                if value is None:
                    out += b"\xff" * 8
                else:
                    data = str(value).encode("utf-16-le")
                    out += struct.pack("<Q", len(data))
                    if data:
                        out += struct.pack("<I", len(data)) + data
                    out += struct.pack("<I", 0)
            elif value is None:
                out.append(0)
            else:
                size = {"bit": 1, "bigint": 8}.get(kind, 4)
                out += bytes([size]) + int(value).to_bytes(size, "little", signed=kind != "bit")
    return bytes(out)


def read_type_value(data, pos):
    """One RPC parameter's TYPE_INFO and value; returns (value, new position)."""
    kind = data[pos]
    pos += 1
    if kind in (0x26, 0x68):  # INTN, BITN
        pos += 1
        size = data[pos]
        value = int.from_bytes(data[pos + 1:pos + 1 + size], "little", signed=kind == 0x26) if size else None
        return value, pos + 1 + size
    if kind in (0xE7, 0xEF, 0xA7, 0xAF):  # NVARCHAR, NCHAR, BIGVARCHAR, BIGCHAR
        maxlen = struct.unpack_from("<H", data, pos)[0]
        pos += 7
        encoding = "utf-16-le" if kind in (0xE7, 0xEF) else "latin-1"
        if maxlen == 0xFFFF:
            total = struct.unpack_from("<Q", data, pos)[0]
            pos += 8
            if total == 0xFFFFFFFFFFFFFFFF:
                return None, pos
            chunks = []
            while True:
                size = struct.unpack_from("<I", data, pos)[0]
                pos += 4
                if size == 0:
                    return b"".join(chunks).decode(encoding), pos
                chunks.append(data[pos:pos + size])
                pos += size
        size = struct.unpack_from("<H", data, pos)[0]
        if size == 0xFFFF:
            return None, pos + 2
        return data[pos + 2:pos + 2 + size].decode(encoding), pos + 2 + size
    raise SqlError(8016, "The incoming RPC parameter type 0x%02X is not supported." % kind)


class Handler(socketserver.BaseRequestHandler):
    def recv_message(self):
        kind, status, payload = None, 0, b""
        while True:
            header = self.recv_exact(8)
            if header is None:
                return None, 0, None
            kind, st, length = header[0], header[1], struct.unpack(">H", header[2:4])[0]
            status |= st
            payload += self.recv_exact(length - 8)
            if st & 0x01:
                return kind, status, payload

    def recv_exact(self, n):
        data = b""
        while len(data) < n:
            chunk = self.request.recv(n - len(data))
            if not chunk:
                return None
            data += chunk
        return data

    def send_message(self, payload):
        size = self.packet_size - 8
        chunks = [payload[i:i + size] for i in range(0, len(payload), size)] or [b""]
        for i, chunk in enumerate(chunks):
            last = i == len(chunks) - 1
            header = struct.pack(">BBHHBB", 0x04, 1 if last else 0, len(chunk) + 8, 0, (i + 1) % 256, 0)
            self.request.sendall(header + chunk)

    def handle(self):
        self.packet_size, self.session = 4096, None
        try:
            while True:
                kind, status, payload = self.recv_message()
                if kind is None:
                    return
                if kind == 0x12:
                    self.send_message(self.prelogin())
                elif kind == 0x10:
                    if not self.login(payload):
                        return
                elif kind in (0x01, 0x03):
                    old = self.session.db
                    if status & 0x18:
                        try:
                            self.session.use(self.session.home)
                        except SqlError:
                            self.session.use("master")
                    self.send_message(self.request_reply(kind, payload, old))
                elif kind == 0x06:
                    self.send_message(done(0xFD, 0x20, None))
        except (ConnectionError, OSError):
            return
        finally:
            if self.session is not None and self.session.conn is not None:
                self.session.conn.close()

    def prelogin(self):
        major, minor, build = version()
        options = [(0x00, struct.pack(">BBHH", major, minor, build, 0)), (0x01, b"\x02"),
                   (0x02, b"\x00"), (0x03, struct.pack(">I", threading.get_ident() & 0xFFFFFFFF)), (0x04, b"\x00")]
        offset = len(options) * 5 + 1
        head, body = b"", b""
        for token, data in options:
            head += struct.pack(">BHH", token, offset + len(body), len(data))
            body += data
        return head + b"\xff" + body

    def login(self, data):
        def field(index):
            off, length = struct.unpack_from("<HH", data, 36 + index * 4)
            return data[off:off + length * 2]
        self.packet_size = max(512, min(struct.unpack_from("<I", data, 8)[0], 32767))
        user = field(1).decode("utf-16-le")
        password = bytes((((b ^ 0xA5) << 4) & 0xF0) | ((b ^ 0xA5) >> 4) for b in field(2)).decode("utf-16-le")
        database = field(8).decode("utf-16-le") or "master"
        conn = open_db("master")
        row = conn.execute("SELECT name FROM syslogins WHERE name = ? AND password = ? AND isntname = 0",
                           (user, password)).fetchone()
        conn.close()
        if row is None:
            self.send_message(error_token(18456, "Login failed for user '%s'." % user, 14) + done(0xFD, 0x02, None))
            return False
        try:
            self.session = Session(database)
        except SqlError:
            self.send_message(error_token(4060, "Cannot open database \"%s\" requested by the login. The login failed." % database, 11)
                              + error_token(18456, "Login failed for user '%s'." % user, 14) + done(0xFD, 0x02, None))
            return False
        major, minor, build = version()
        ack = bytes([1]) + bytes([0x74, 0, 0, 4]) + b_varchar("Microsoft SQL Server") + struct.pack(">BBH", major, minor, build)
        reply = (env_change(1, database, "master") + env_change(4, str(self.packet_size), "4096")
                 + env_change(7, COLLATION_BYTES, b"") + struct.pack("<BH", 0xAD, len(ack)) + ack + done(0xFD, 0, None))
        self.send_message(reply)
        return True

    def request_reply(self, kind, payload, old_db):
        pos = struct.unpack_from("<I", payload, 0)[0]  # ALL_HEADERS
        results, errors, variables = [], [], {}
        if kind == 0x01:
            self.session.run_batch(payload[pos:].decode("utf-16-le"), variables, results, errors)
        else:
            try:
                self.rpc(payload, pos, results, errors)
            except SqlError as e:
                errors.append((len(results), e.number, str(e)))
                results.append((None, None, None))
        out = bytearray()
        if self.session.db != old_db:
            out += env_change(1, self.session.db, old_db)
        token = 0xFD if kind == 0x01 else 0xFF
        for i, (columns, rows, count) in enumerate(results):
            failed = False
            for at, number, message in errors:
                if at == i:
                    out += error_token(number, message)
                    failed = True
            if columns is not None:
                out += result_set(columns, rows)
            more = 0x01 if (i < len(results) - 1 or kind == 0x03) else 0
            out += done(token, more | (0x02 if failed else 0), count, columns is not None)
        if not results:
            out += done(token, 0x01 if kind == 0x03 else 0, None)
        if kind == 0x03:
            out += struct.pack("<Bi", 0x79, 0) + done(0xFE, 0, None)
        return bytes(out)

    def rpc(self, data, pos, results, errors):
        name_len = struct.unpack_from("<H", data, pos)[0]
        pos += 2
        if name_len == 0xFFFF:
            proc_id = struct.unpack_from("<H", data, pos)[0]
            pos += 2
            if proc_id != 10:
                raise SqlError(2812, "Could not find stored procedure with id %d." % proc_id)
        else:
            proc = data[pos:pos + name_len * 2].decode("utf-16-le")
            pos += name_len * 2
            if proc.lower() != "sp_executesql":
                raise SqlError(2812, "Could not find stored procedure '%s'." % proc)
        pos += 2  # option flags
        values = []
        while pos < len(data):
            nlen = data[pos]
            name = data[pos + 1:pos + 1 + nlen * 2].decode("utf-16-le")
            pos += 1 + nlen * 2 + 1
            value, pos = read_type_value(data, pos)
            values.append((name, value))
        variables = {name: value for name, value in values[2:]}
        self.session.run_batch(values[0][1], variables, results, errors)


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


def main():
    global OPTS
    parser = argparse.ArgumentParser(description="Stand-in for Microsoft SQL Server (TDS 7.4 over SQLite).")
    parser.add_argument("--port", type=int, default=14330)
    parser.add_argument("--data", required=True)
    parser.add_argument("--sa-password", required=True)
    parser.add_argument("--version", default="8.00.2039")
    parser.add_argument("--collation", default="SQL_Latin1_General_CP1_CI_AS")
    OPTS = parser.parse_args()
    os.makedirs(OPTS.data, exist_ok=True)
    init_master()
    with Server(("127.0.0.1", OPTS.port), Handler) as server:
        print("listening on 127.0.0.1,%d" % OPTS.port, flush=True)
        server.serve_forever()


if __name__ == "__main__":
    main()
