/*
 * Keeps an in-memory cache of server documents keyed by kind and name, and moves them to and from
 * the server through PvApi. Doc(kind, key) hands out one shared Doc per pair. Callers edit its
 * Body and then call Touch, and a later Flush sends every dirty doc in one put request. Each doc
 * tracks the server version its body was based on and an edit counter, so a reply clears Dirty
 * only when nothing changed while the request was out. The _calls counter marks a call in flight:
 * Flush refuses to start while it is above zero, and Load and Delete raise it while they run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PlannerV
{
    /// <summary>
    /// Result of Flush. Busy means another call was running. Pending means edits arrived during the
    /// put. Conflict means a together save got 409 and dropped its edits. Failed covers any other
    /// non-200 status.
    /// </summary>
    internal enum SaveState { Saved, Pending, Busy, Conflict, Failed }

    // 서버에 둔 문서 하나 — 종류(day, week …)와 이름(날짜 등)으로 부른다.
    internal sealed class Doc
    {
        public string Kind, Dkey;
        public Dictionary<string, object> Body = new Dictionary<string, object>(StringComparer.Ordinal);
        public bool Loaded;      // 서버에서 읽었거나 서버에 저장했다
        public long V;           // 본문이 바탕으로 삼은 서버 판
        public bool Dirty;       // 아직 저장하지 않은 고침이 있다
        public int Gen;          // 고칠 때마다 하나씩 — 저장하는 사이 또 고쳤는지 본다
    }

    // 문서를 모아 두고 서버와 읽기·저장을 맡는다. 한 번에 부르기 하나만 한다.
    internal sealed class Book
    {
        private readonly PvApi _api;
        /// <summary>
        /// Keyed by the (kind, key) pair; KeyValuePair equality compares both strings by value, so
        /// two lookups with equal strings find the same Doc.
        /// </summary>
        private readonly Dictionary<KeyValuePair<string, string>, Doc> _docs = new Dictionary<KeyValuePair<string, string>, Doc>();
        /// <summary>
        /// Number of server calls in progress. Call and Flush raise it and lower it in finally
        /// blocks, so a failed or throwing call still releases it.
        /// </summary>
        private int _calls;

        /// <summary>
        /// Asked once for each conflicting doc during a Flush that is not together. True takes the
        /// server body; false keeps the local body, which is then resent against the newer server
        /// version.
        /// </summary>
        public Func<Doc, bool> AskConflict;
        /// <summary>
        /// Count of conflicts in which the server body was taken.
        /// </summary>
        public int Took;
        public int LastStatus;
        public string LastErr = "";

        public Book(PvApi api) { _api = api; }

        public static KeyValuePair<string, string> K(string kind, string key) { return new KeyValuePair<string, string>(kind, key); }

        public Doc Doc(string kind, string key)
        {
            Doc d;
            // On first request this creates and stores an empty, unloaded Doc, so later calls with
            // the same pair return that same object.
            if (!_docs.TryGetValue(K(kind, key), out d)) _docs[K(kind, key)] = d = new Doc { Kind = kind, Dkey = key };
            return d;
        }

        public bool Idle { get { return _calls == 0; } }
        public bool AnyDirty { get { return _docs.Values.Any(d => d.Dirty); } }

        /// <summary>
        /// Polls every 50 ms until _calls drops to zero.
        /// </summary>
        public async Task WaitIdle()
        {
            while (_calls > 0) await Task.Delay(50);
        }

        /// <summary>
        /// Every edit must be followed by Touch. Dirty puts the doc in the next Flush, and the Gen
        /// bump lets Put tell whether the doc changed again while its save was in flight.
        /// </summary>
        public void Touch(Doc d) { d.Dirty = true; d.Gen++; }

        // 서버 답의 {k, d} 가 가리키는 문서.
        private Doc Of(Dictionary<string, object> o) { return Doc(JsonHelper.GetString(o, "k"), JsonHelper.GetString(o, "d")); }

        private static Dictionary<string, object> Name(Doc d)
        {
            return new Dictionary<string, object> { { "k", d.Kind }, { "d", d.Dkey } };
        }

        /// <summary>
        /// Wraps the API call with the _calls counter. Put calls _api directly because Flush
        /// already holds the counter for it.
        /// </summary>
        private async Task<ApiResult> Call(string name, Dictionary<string, object> args)
        {
            _calls++;
            try { return await _api.Call(name, args); }
            finally { _calls--; }
        }

        private bool Fail(ApiResult r)
        {
            LastStatus = r.Status; LastErr = r.Err;
            return false;
        }

        // 고치지 않은 문서만 서버 내용으로 바꾼다.
        public async Task<bool> Load(IEnumerable<KeyValuePair<string, string>> keys)
        {
            // Doc runs for each key first, so every requested doc exists in the cache even if the
            // reply leaves it out.
            var list = keys.Select(k => (object)Name(Doc(k.Key, k.Value))).ToList();
            var r = await Call("get", new Dictionary<string, object> { { "docs", list } });
            if (!r.Ok) return Fail(r);
            foreach (var o in JsonHelper.Items(JsonHelper.GetList(r.J, "docs")))
            {
                var d = Of(o);
                long v = JsonHelper.GetLong(o, "v");
                // A reply replaces only the body of a clean doc and never moves it back to an
                // older version. With local V 5, a reply with v 4 is ignored, while v 5 or 6
                // overwrites an untouched body; Loaded is set either way.
                if (!d.Dirty && v >= d.V)
                {
                    d.Body = JsonHelper.GetDictionary(o, "body");
                    d.V = v;
                }
                d.Loaded = true;
            }
            return true;
        }

        // together: 한 동작으로 함께 고친 문서 — 충돌이면 묻지 않고 모두 버린 뒤 다시 읽게 한다.
        // 충돌을 묻는 동안에도 부르기 중으로 쳐서 저장이 겹치지 않게 한다.
        public async Task<SaveState> Flush(bool together)
        {
            // Returns Busy instead of waiting, so an overlapping save is skipped and the caller
            // can try again.
            if (!Idle) return SaveState.Busy;
            _calls++;
            try { return await Put(together); }
            finally { _calls--; }
        }

        private async Task<SaveState> Put(bool together)
        {
            // Repeats only after a 409 in a save that is not together; the answered conflicts have
            // changed versions or bodies, and the docs still dirty are sent again.
            while (true)
            {
                var send = _docs.Values.Where(d => d.Dirty).ToList();
                if (send.Count == 0) return SaveState.Saved;
                // Gen of each doc at send time. PvApi.Call serialises the bodies before its first
                // await, so edits made after this point are not part of this request.
                var gens = send.ToDictionary(d => d, d => d.Gen);
                var docs = send.Select(d =>
                {
                    var o = Name(d); o["v"] = d.V; o["body"] = d.Body; return (object)o;
                }).ToList();
                var r = await _api.Call("put", new Dictionary<string, object> { { "docs", docs } });
                if (r.Ok)
                {
                    foreach (var o in JsonHelper.Items(JsonHelper.GetList(r.J, "docs")))
                    {
                        var d = Of(o);
                        d.V = JsonHelper.GetLong(o, "v");
                        d.Loaded = true;
                        int g;
                        // Dirty is cleared only if Gen is unchanged. For example, Gen 3 is sent
                        // and the user edits to Gen 4 during the put, so the doc stays dirty and
                        // Flush returns Pending.
                        if (gens.TryGetValue(d, out g) && g == d.Gen) d.Dirty = false;
                    }
                    return AnyDirty ? SaveState.Pending : SaveState.Saved;
                }
                // Any other status, including 0 for a network failure, leaves every doc dirty for
                // a later attempt.
                if (r.Status != 409) { Fail(r); return SaveState.Failed; }
                if (together)
                {
                    // Versions are not updated here, so the next Load, which accepts v >= V,
                    // brings the server bodies back in.
                    foreach (var d in send) d.Dirty = false;
                    return SaveState.Conflict;
                }
                foreach (var o in JsonHelper.Items(JsonHelper.GetList(r.J, "docs")))
                {
                    var d = Of(o);
                    d.V = JsonHelper.GetLong(o, "v");
                    // Either way V takes the server version, so a kept local body is resent on the
                    // next loop as an overwrite of that version.
                    if (AskConflict(d)) { d.Body = JsonHelper.GetDictionary(o, "body"); d.Dirty = false; Took++; }
                }
            }
        }

        public async Task<bool> Delete(Doc d)
        {
            // On success the doc is reset locally to an empty body at the version the server
            // returns, and marked clean and loaded.
            var r = await Call("del", Name(d));
            if (!r.Ok) return Fail(r);
            d.Body = new Dictionary<string, object>(StringComparer.Ordinal);
            d.V = JsonHelper.GetLong(r.J, "v");
            d.Dirty = false;
            d.Loaded = true;
            return true;
        }
    }
}
