#!/bin/sh
# Stand-in for the table model's post-processing helper, an outside program that can't be had
# here. CVApp starts it in this folder with its port as the only argument. Like a batch file, it
# runs the server as a child process: python3, with the program below. The server serves
# POST /postprocessing on 127.0.0.1 and answers the detections it was sent whose score is at
# least 0.5; with detect_tables "1", also one [[index]] grid for each of them. Runs until killed.
python3 - "$1" <<'EOF'
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        if self.path != "/postprocessing":
            return self.answer(404, {"error": "not found"})
        try:
            body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
            kept = [i for i, score in enumerate(body["scores"]) if score >= 0.5]
            result = {
                "table_boxes": [body["boxes"][i] for i in kept],
                "table_scores": [body["scores"][i] for i in kept],
                "table_classes": [body["classes"][i] for i in kept],
                "table_mask": [body["masks"][i] for i in kept],
            }
            if body.get("detect_tables") == "1":
                result["tables"] = [[[index]] for index in range(len(kept))]
        except (ValueError, KeyError, TypeError, IndexError) as e:
            return self.answer(400, {"error": str(e)})
        self.answer(200, result)

    def answer(self, status, obj):
        data = json.dumps(obj).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
EOF
