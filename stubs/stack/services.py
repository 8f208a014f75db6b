"""Stand-in for the services that docker-compose.yml starts, on 127.0.0.1:
"wizard", the setup wizard on WIZARD_HOST_PORT (default 8080), and "odoo", the web app on HTTP_PORT
(default 80). Settings come from the process environment, then .env, then the default. The
database is the file data/database, made by the wizard's form; it holds the database's name."""
import html
import os
import re
import sys
import urllib.parse
from http.server import BaseHTTPRequestHandler, HTTPServer

DATABASE = os.path.join("data", "database")


def setting(name, default):
    values = {}
    if os.path.exists(".env"):
        for line in open(".env"):
            m = re.match(r"\s*([A-Za-z_][A-Za-z0-9_]*)\s*=\s*(.*)$", line)
            if m:
                values[m.group(1)] = m.group(2).strip()
    return os.environ.get(name) or values.get(name) or default


def database():
    return open(DATABASE).read().strip() if os.path.exists(DATABASE) else None


class Handler(BaseHTTPRequestHandler):
    def page(self, title, body, status=200):
        data = ("<!DOCTYPE html><html><head><title>%s</title></head><body>%s</body></html>" % (title, body)).encode()
        self.send_response(status)
        self.send_header("Content-Type", "text/html; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def redirect(self, location):
        self.send_response(303)
        self.send_header("Location", location)
        self.send_header("Content-Length", "0")
        self.end_headers()


class Wizard(Handler):
    def do_GET(self):
        name = database()
        if name:
            self.page("Libredoo Setup", "<h1>Libredoo is already set up</h1><p>Database: %s</p>" % html.escape(name))
        else:
            self.page("Libredoo Setup", "<h1>Welcome to Libredoo</h1><p>Libredoo runs on this computer only. Name the database "
                      "that will hold your company's records, then press Create database. This takes a "
                      "moment; the database stays on this computer and is included in every backup you "
                      "make from the Libredoo window.</p>"
                      "<form method='post' action='/'><label>Database name <input name='db' value='libredoo'></label>"
                      "<button type='submit'>Create database</button></form>")

    def do_POST(self):
        form = urllib.parse.parse_qs(self.rfile.read(int(self.headers.get("Content-Length", 0))).decode())
        name = form.get("db", [""])[0].strip() or "libredoo"
        os.makedirs("data", exist_ok=True)
        with open(DATABASE, "w") as f:
            f.write(name)
        self.redirect("/")


class Odoo(Handler):
    def do_GET(self):
        if self.path == "/":
            return self.redirect("/web")
        if not self.path.startswith("/web"):
            return self.page("Not Found", "<h1>Not Found</h1>", 404)
        name = database()
        if not name:
            return self.page("Odoo", "<h1>No database yet</h1><p>Finish the setup wizard first.</p>")
        self.page("Login | Odoo", "<h1>Log in</h1><p>Database: %s</p><p>Log in with the e-mail address and password "
                  "of your Libredoo account. Everything you enter here stays on this computer, in the "
                  "database named above, and is kept in the backups you make from the Libredoo window.</p><form>"
                  "<label>Email <input name='login'></label><label>Password <input name='password' type='password'></label>"
                  "<button type='submit'>Log in</button></form>" % html.escape(name))


if __name__ == "__main__":
    if sys.argv[1] == "wizard":
        port, handler = setting("WIZARD_HOST_PORT", "8080"), Wizard
    else:
        port, handler = setting("HTTP_PORT", "80"), Odoo
    HTTPServer(("127.0.0.1", int(port)), handler).serve_forever()
