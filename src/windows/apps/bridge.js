// Injected by Desktop.Initialize into the page: notvpn(command, args) sends {id, command, args}
// to Desktop.Dispatch and settles from the {id, ok, result} message that it posts back.
(function () {
  var next = 0, waiting = {};
  window.chrome.webview.addEventListener("message", function (event) {
    var reply = event.data, call = reply && waiting[reply.id];
    if (!call) return;
    delete waiting[reply.id];
    if (reply.ok) call.resolve(reply.result); else call.reject(new Error("command failed"));
  });
  window.notvpn = function (command, args) {
    return new Promise(function (resolve, reject) {
      var id = ++next;
      waiting[id] = { resolve: resolve, reject: reject };
      window.chrome.webview.postMessage({ id: id, command: command, args: args || {} });
    });
  };
})();
