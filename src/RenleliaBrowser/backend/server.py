"""The local backend that RenleliaBrowser.exe starts in the dev layout, on 127.0.0.1:19480."""
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

WELCOME = """<!doctype html>
<html lang="zh-CN"><head><meta charset="utf-8"><title>欢迎使用淘小丫浏览器</title></head>
<body><h1>欢迎使用淘小丫浏览器</h1><p>本地服务已启动。</p></body></html>
"""


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path == "/health":
            self.reply("text/plain; charset=utf-8", "ok own-local-backend")
        elif self.path == "/welcome":
            self.reply("text/html; charset=utf-8", WELCOME)
        else:
            self.send_error(404)

    def reply(self, kind, text):
        body = text.encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", 19480), Handler).serve_forever()
