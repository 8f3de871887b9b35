"""Stand-in for the JianDeng Python backend that the launcher starts.

A small HTTP server on 127.0.0.1 (standard library only) with the backend's lifecycle interface:
it writes DATA/desktop-control.json once it listens, answers api/state and the token-checked
api/lifecycle and api/lifecycle/shutdown, serves a plain index page and drivers page whose links
are the ones the launcher's policies expect, serves driver packages from DATA/driver-packages, and
answers /__webview/message as the page's script would. While DATA/busy exists it reports work in
progress: no automatic update, shutdown refused with 409 and prepare-exit refused.
"""
import argparse
import html
import json
import os
import secrets
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

OFFICIAL_PAGES = [
    "https://ftdichip.com/drivers/vcp-drivers/",
    "https://www.malighting.com/downloads/products/grandma2/",
    "https://www.sunlitepro.com/en/download.htm",
    "https://eu-tools.n-g.co/Release/SuidiDrivers.exe",
    "https://eu-tools.n-g.co/Release/LsHardDevKit.zip",
    "https://support.microsoft.com/help/3138367",
    "https://aka.ms/highdpimfc2013x64enu",
]
T0_PLUS_DRIVER = "https://vendor.example/assets/downloads/JianDeng-T0-PLUS-WinUSB-x64-1.0.0.3.exe"
PACKAGES = ["ftdi-cdm", "ma2-onpc-wing", "t0-plus", "siudi7b-repair"]


def link(href, text, **attributes):
    extra = "".join(' %s="%s"' % (name.replace("_", "-"), html.escape(value)) for name, value in attributes.items())
    return '<li><a href="%s"%s>%s</a></li>' % (html.escape(href), extra, html.escape(text))


def page(title, links):
    return "<!doctype html><html><head><meta charset=\"utf-8\"><title>%s</title></head><body><ul>%s</ul></body></html>" % (html.escape(title), "".join(links))


class Backend(BaseHTTPRequestHandler):
    server_version = "JianDengStandIn/1"

    def log_message(self, format, *args):
        pass

    def reply(self, status, body, content_type="application/json"):
        data = body if isinstance(body, bytes) else (json.dumps(body) if content_type == "application/json" else body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", content_type + ("; charset=utf-8" if not isinstance(body, bytes) else ""))
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def error(self, status, code, message):
        self.reply(status, {"error": {"code": code, "message": message}})

    def busy(self):
        return os.path.exists(os.path.join(self.server.data_dir, "busy"))

    def authorized(self):
        if self.headers.get("X-JianDeng-Shutdown-Token") == self.server.token and self.server.token:
            return True
        self.error(403, "forbidden", "shutdown token missing or wrong")
        return False

    def body(self):
        return json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"null")

    def do_GET(self):
        path = self.path.split("?")[0]
        if path == "/api/state":
            self.reply(200, {"fixtures": [], "boot_id": self.server.boot_id})
        elif path == "/api/lifecycle":
            if self.authorized():
                self.reply(200, {"version": 1, "pid": os.getpid(), "port": self.server.port, "boot_id": self.server.boot_id, "stopping": False, "auto_update_ready": not self.busy()})
        elif path in ("/", "/index.html"):
            state = self.server.update_state
            title = "简灯控制台" + (" · 官网更新 %s %s" % (state.get("status"), state.get("version") or "") if state else "")
            self.reply(200, page(title, [
                link("drivers.html", "驱动下载"),
                link("api/account/desktop/start", "账号登录", target="_blank"),
                link("https://vendor.example/?account=password", "找回密码", target="_blank"),
                link("#", "检查官网更新", data_message=json.dumps({"type": "jiandeng:check-official-update"})),
            ]), "text/html")
        elif path == "/drivers.html":
            self.reply(200, page("驱动下载", [link(address, address, target="_blank") for address in OFFICIAL_PAGES + [T0_PLUS_DRIVER]]
                                 + [link("api/driver-packages/%s/download" % name, name, download="") for name in PACKAGES]
                                 + [link("api/driver-packages/siudi7b-repair/launch", "运行 SIUDI7B 修复工具", target="_blank"),
                                    link("api/driver-packages/siudi7b-repair/launch-local", "用本机 SDK 压缩包修复 SIUDI7B", target="_blank")]), "text/html")
        elif path.startswith("/api/driver-packages/") and path.endswith("/download") and path.count("/") == 4:
            file = os.path.join(self.server.data_dir, "driver-packages", path.split("/")[3])
            if os.path.isfile(file):
                with open(file, "rb") as handle:
                    self.reply(200, handle.read(), "application/octet-stream")
            else:
                self.error(404, "not_found", "driver package not found")
        else:
            self.error(404, "not_found", "not found")

    def do_POST(self):
        path = self.path.split("?")[0]
        if path == "/api/lifecycle/shutdown":
            if not self.authorized():
                return
            if self.busy():
                self.error(409, "busy", "后台正在处理任务，请等待完成后再退出。")
                return
            self.body()
            self.reply(200, {"accepted": True, "hold_last": True})
            threading.Thread(target=self.server.shutdown).start()
        elif path == "/__webview/message":
            message = self.body()
            kind = message.get("type") if isinstance(message, dict) else None
            if kind == "prepare-exit":
                busy = self.busy()
                self.reply(200, [{"type": "exit-ready", "requestId": message.get("requestId"), "ok": not busy,
                                  "deferred": busy and message.get("automatic") is True,
                                  "error": "页面正在录制，尚不能退出。" if busy else None}])
            else:
                if kind == "official-update-state":
                    self.server.update_state = message
                self.reply(200, [])
        else:
            self.error(404, "not_found", "not found")


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--data-dir", required=True)
    parser.add_argument("--offline", action="store_true")
    args = parser.parse_args()
    os.makedirs(args.data_dir, exist_ok=True)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Backend)
    server.daemon_threads = True
    server.port, server.data_dir, server.update_state = args.port, args.data_dir, None
    server.token = os.environ.get("JIANDENG_SHUTDOWN_TOKEN", "")
    server.boot_id = secrets.token_hex(16)
    control = {"version": 1, "token": server.token, "boot_id": server.boot_id, "pid": os.getpid(), "port": args.port}
    with open(os.path.join(args.data_dir, "desktop-control.json"), "w", encoding="utf-8") as handle:
        json.dump(control, handle)
    server.serve_forever()
    server.server_close()


if __name__ == "__main__":
    main()
