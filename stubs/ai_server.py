#!/usr/bin/env python3
"""Stand-in for the AI servers (Ollama and OpenRouter) that Modern Terminal AI asks for proposals.

A small HTTP server bound to 127.0.0.1 (port 11434 by default, so the default OllamaEndpoint
reaches it). It answers POST .../api/chat in Ollama's non-streamed form and POST
<any base>/chat/completions in OpenRouter's chat form, so OpenRouterEndpoint
http://127.0.0.1:11434/api/v1 reaches it too. Each proposal is built from the request it receives:
the user's request and the target shell named in the system prompt give a command that prints the
request in that shell, with an explanation naming the model asked for. No model runs here.

Usage: python3 stubs/ai_server.py [port]
"""
import json
import re
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def build_proposal(body):
    messages = body.get("messages") or []
    system = next((m.get("content", "") for m in messages if m.get("role") == "system"), "")
    user = next((m.get("content", "") for m in messages if m.get("role") == "user"), "")
    shell_match = re.search(r"Propose exactly one command for (\S+?)\.", system)
    shell = (shell_match.group(1) if shell_match else "cmd").lower()
    request_match = re.search(r"User request: (.*)", user)
    request = request_match.group(1).strip() if request_match else user.strip()
    spanish = "in Spanish" in system
    model = body.get("model", "")

    if shell == "powershell":
        command = "Write-Output '" + request.replace("'", "''") + "'"
    else:
        command = "echo " + re.sub(r'[&|<>^"%]', " ", request)
    if spanish:
        explanation = f"Respuesta del servidor local de pruebas para el modelo {model}: muestra la petición \"{request}\" en lugar de realizarla."
        warning = "Propuesta generada por el servidor local de pruebas, no por un modelo real."
    else:
        explanation = f"Local stand-in reply for model {model}: prints the request \"{request}\" instead of carrying it out."
        warning = "Proposal made by the local stand-in server, not by a real model."
    return json.dumps({
        "command": command,
        "explanation": explanation,
        "risk": "low",
        "warnings": [warning],
        "shell": shell,
        "requiresAdmin": False,
    }, ensure_ascii=False)


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        try:
            body = json.loads(self.rfile.read(length) or b"{}")
        except ValueError:
            return self.reply(400, {"error": "invalid JSON body"})

        if self.path.rstrip("/").endswith("/api/chat"):
            content = build_proposal(body)
            return self.reply(200, {"model": body.get("model", ""), "message": {"role": "assistant", "content": content}, "done": True})
        if self.path.rstrip("/").endswith("/chat/completions"):
            if not self.headers.get("Authorization", "").startswith("Bearer ") or len(self.headers["Authorization"]) <= 7:
                return self.reply(401, {"error": {"message": "Missing API key"}})
            content = build_proposal(body)
            return self.reply(200, {"model": body.get("model", ""), "choices": [{"index": 0, "message": {"role": "assistant", "content": content}}]})
        return self.reply(404, {"error": f"no route for {self.path}"})

    def reply(self, status, payload):
        data = json.dumps(payload, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, format, *args):
        sys.stderr.write("ai_server: " + (format % args) + "\n")


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 11434
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
