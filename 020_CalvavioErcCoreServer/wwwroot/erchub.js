// A small client of the core's hub (/EventHub) for the web pages (Prepper, the Media Box and Web
// Player page): the SignalR JSON hub protocol over a WebSocket. invoke(method, ...args) calls a
// hub method and resolves with its completion; on(method, handler) takes the core's calls. After a
// drop it connects again and calls onConnected once more (so a page registers again).
function ErcHub(path, onConnected) {
  const separator = '\x1e';
  const handlers = {};
  const pending = {};
  let socket = null;
  let nextId = 1;

  function send(message) {
    socket.send(JSON.stringify(message) + separator);
  }

  function connect() {
    const ws = new WebSocket(new URL(path, location.href).href.replace(/^http/, 'ws'));
    let handshakeDone = false;
    socket = ws;
    ws.onopen = () => ws.send(JSON.stringify({ protocol: 'json', version: 1 }) + separator);
    ws.onmessage = event => {
      for (const text of event.data.split(separator)) {
        if (!text) continue;
        const message = JSON.parse(text);
        if (!handshakeDone) {
          handshakeDone = true;
          if (message.error) ws.close(); else onConnected();
        } else if (message.type === 1 && handlers[message.target]) {
          handlers[message.target](...message.arguments);
        } else if (message.type === 3 && pending[message.invocationId]) {
          const call = pending[message.invocationId];
          delete pending[message.invocationId];
          if (message.error) call.reject(new Error(message.error)); else call.resolve(message.result);
        } else if (message.type === 7) {
          ws.close();
        }
      }
    };
    ws.onclose = () => {
      for (const id of Object.keys(pending)) {
        pending[id].reject(new Error('The connection to the core was lost.'));
        delete pending[id];
      }
      setTimeout(connect, 2000);
    };
  }

  // The core drops a client that has sent nothing for 30 seconds.
  setInterval(() => { if (socket && socket.readyState === WebSocket.OPEN) send({ type: 6 }); }, 15000);
  connect();

  return {
    on(method, handler) { handlers[method] = handler; },
    invoke(method, ...args) {
      const invocationId = String(nextId++);
      return new Promise((resolve, reject) => {
        pending[invocationId] = { resolve, reject };
        send({ type: 1, invocationId, target: method, arguments: args });
      });
    }
  };
}
