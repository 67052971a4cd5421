# Scripted stand-in for `codex app-server` in tests: speaks its JSON lines and logs what it receives.
import json
import sys

log = open(sys.argv[1], "a", encoding="utf-8")


def send(message):
    sys.stdout.write(json.dumps(message) + "\n")
    sys.stdout.flush()


def receive():
    line = sys.stdin.readline()
    log.write(line)
    log.flush()
    return json.loads(line)


send({"id": receive()["id"], "result": {}})
receive()  # initialized
send({"id": receive()["id"], "result": {"thread": {"id": "t1"}}})
send({"id": receive()["id"], "result": {"turn": {"id": "u1"}}})
current = {"threadId": "t1", "turnId": "u1"}
send({"method": "turn/started", "params": {"threadId": "t1", "turn": {"id": "u1"}}})
send({"method": "item/completed", "params": {**current, "item": {"id": "m1", "type": "agentMessage", "text": "表格已经做好了"}}})
send({"method": "item/completed", "params": {**current, "item": {"id": "m2", "type": "agentMessage", "text": "请在 PowerShell 里运行 Get-ChildItem"}}})
send({"id": 100, "method": "item/tool/call", "params": {**current, "tool": "cydevik_files",
      "arguments": {"area": "workspace", "operations": [{"operation": "write", "path": "hello.txt", "content": "你好"}]}}})
receive()
send({"id": 101, "method": "item/commandExecution/requestApproval", "params": {**current, "itemId": "c1"}})
receive()
send({"method": "turn/completed", "params": {"threadId": "t1", "turn": {"id": "u1"}}})
sys.stdin.readline()
