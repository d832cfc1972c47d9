// The validation console: reads the host's token, then sends commands and shows the session state.
let token = "";
let signals = [];
const $ = id => document.getElementById(id);

async function command(body) {
  const response = await fetch("/api/command", {
    method: "POST",
    headers: { "Content-Type": "application/json", "X-N6-Token": token },
    body: JSON.stringify(body)
  });
  const text = await response.text();
  $("result").textContent = response.ok ? JSON.stringify(JSON.parse(text), null, 2) : "HTTP " + response.status + " " + text;
}

async function start() {
  const health = await (await fetch("/api/health")).json();
  token = health.csrf;
  $("health").textContent = health.app + ": " + health.status + " (" + health.scope + ")";
  signals = await (await fetch("signals.json")).json();
  for (const signal of signals) $("operation").add(new Option(signal.id + " " + signal.name, signal.id));
  $("operation").onchange = () => {
    const signal = signals.find(s => s.id == $("operation").value);
    $("arguments").value = JSON.stringify(signal.arguments);
  };
  $("operation").onchange();
  $("connect").onsubmit = event => {
    event.preventDefault();
    const form = event.target;
    command({ action: "connect", endpoint: form.endpoint.value, username: form.username.value, password: form.password.value, allowSelfSigned: form.allowSelfSigned.checked });
  };
  $("disconnect").onclick = () => command({ action: "disconnect" });
  $("refresh").onclick = () => command({ action: "refresh" });
  $("execute").onsubmit = event => {
    event.preventDefault();
    let args;
    try { args = JSON.parse($("arguments").value || "{}"); } catch (e) { $("result").textContent = "Arguments are not valid JSON."; return; }
    $("result").textContent = "Running…";
    command({ operation: Number($("operation").value), arguments: args });
  };
  setInterval(async () => { $("state").textContent = JSON.stringify(await (await fetch("/api/state")).json(), null, 2); }, 1000);
}

start();
