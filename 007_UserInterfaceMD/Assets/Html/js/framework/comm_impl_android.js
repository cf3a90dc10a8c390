// The page's side of the bridge on Android: requests go to window.external (ScriptingObject) with an id,
// their replies come back as HW.Comm.request.response(id, ok, escaped JSend), events as HW.Comm.publish.
var HW = window.HW || {};
HW.Comm = (function () {
    var pending = {}, listeners = {}, next = 0;
    function request(method, resource, value) {
        return new Promise(function (resolve, reject) {
            var id = String(++next), ext = window.external;
            pending[id] = { resolve: resolve, reject: reject };
            if (method === 'GET') ext.Get(resource, id);
            else if (method === 'DELETE') ext.Delete(resource, id);
            else if (method === 'LOGOUT') ext.Logout(id);
            else if (method === 'EXIT') ext.Exit(id);
            else ext[method === 'PUT' ? 'Put' : 'Post'](resource, encodeURIComponent(value || ''), id);
        });
    }
    request.response = function (id, ok, result) {
        var p = pending[id], reply = JSON.parse(decodeURIComponent(result));
        delete pending[id];
        if (p) (ok && reply.status === 'success' ? p.resolve : p.reject)(reply);
    };
    return {
        request: request,
        subscribe: function (name, fn) { (listeners[name] = listeners[name] || []).push(fn); },
        publish: function (name) {
            var args = Array.prototype.slice.call(arguments, 1);
            (listeners[name] || []).forEach(function (fn) { fn.apply(null, args); });
        }
    };
})();
