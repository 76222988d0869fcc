// Stand-in for a one-member MongoDB replica set, for this project's runs and tests only.
// It is not MongoDB: it speaks the wire protocol the .NET driver uses for the helper's calls
// (OP_QUERY handshake, OP_MSG commands), keeps its data in memory until the process ends, and
// hands all query, sort, projection, update and aggregation work to the mingo package.
// A transaction works on its own copy of each collection it touches; commit puts those copies
// in place of the shared ones, abort drops them.
// Start: node stubs/mongod/server.js [port]   (default 27017; 0 picks a free port)
'use strict';
const net = require('net');
const { BSON, Long, ObjectId } = require('bson');
const mingo = require('mingo');

const host = '127.0.0.1';
let port = Number(process.argv[2] || 27017);
let me;
let nextRequestId = 1;
const committed = new Map(); // "db.collection" -> documents
const transactions = new Map(); // session id -> { txnNumber, collections }

const clone = doc => BSON.deserialize(BSON.serialize(doc));
const sameValue = (a, b) => BSON.serialize({ v: a }).equals(BSON.serialize({ v: b }));
const fail = (code, codeName, errmsg) => { throw { ok: 0, code, codeName, errmsg }; };
const sessionKey = cmd => Buffer.from(cmd.lsid.id.buffer).toString('hex');

function transaction(cmd) {
  if (cmd.autocommit !== false || !cmd.lsid) return null;
  const key = sessionKey(cmd);
  let txn = transactions.get(key);
  if (cmd.startTransaction || !txn || !sameValue(txn.txnNumber, cmd.txnNumber)) {
    txn = { txnNumber: cmd.txnNumber, collections: new Map() };
    transactions.set(key, txn);
  }
  return txn;
}

function collection(cmd, db, name) {
  const ns = `${db}.${name}`;
  const txn = transaction(cmd);
  const store = txn ? txn.collections : committed;
  if (!store.has(ns)) store.set(ns, txn ? (committed.get(ns) || []).map(clone) : []);
  return store.get(ns);
}

const matcher = filter => new mingo.Query(filter || {});
const batch = (db, name, docs, field = 'firstBatch') => ({ cursor: { [field]: docs, id: Long.fromNumber(0), ns: `${db}.${name}` } });

function applyUpdate(doc, update) {
  if (Object.keys(update).some(k => k.startsWith('$'))) {
    mingo.update(doc, update);
    return;
  }
  for (const k of Object.keys(doc)) if (k !== '_id') delete doc[k];
  Object.assign(doc, update, { _id: doc._id === undefined ? update._id : doc._id });
}

function upsertBase(query) {
  const doc = {};
  for (const [k, v] of Object.entries(query || {})) {
    const isOperator = v !== null && typeof v === 'object' && Object.keys(v).some(x => x.startsWith('$'));
    if (!k.startsWith('$') && !isOperator) doc[k] = v;
  }
  return doc;
}

function hello() {
  return {
    helloOk: true, ismaster: true, isWritablePrimary: true, secondary: false,
    setName: 'rs0', setVersion: 1, hosts: [me], primary: me, me,
    maxBsonObjectSize: 16 * 1024 * 1024, maxMessageSizeBytes: 48000000, maxWriteBatchSize: 100000,
    localTime: new Date(), logicalSessionTimeoutMinutes: 30, connectionId: 1,
    minWireVersion: 0, maxWireVersion: 21, readOnly: false,
  };
}

const commands = {
  hello, ismaster: hello,
  ping: () => ({}),
  buildinfo: () => ({ version: '7.0.0', versionArray: [7, 0, 0, 0] }),
  endsessions: () => ({}),

  find(cmd, db) {
    const projection = cmd.projection && Object.keys(cmd.projection).length ? cmd.projection : undefined;
    let cursor = mingo.find(collection(cmd, db, cmd.find), cmd.filter || {}, projection);
    if (cmd.sort && Object.keys(cmd.sort).length) cursor = cursor.sort(cmd.sort);
    if (cmd.skip) cursor = cursor.skip(Number(cmd.skip));
    const limit = Math.abs(Number(cmd.limit || 0));
    if (limit) cursor = cursor.limit(limit);
    return batch(db, cmd.find, cursor.all());
  },
  getmore: (cmd, db) => batch(db, cmd.collection, [], 'nextBatch'),
  killcursors: cmd => ({ cursorsKilled: cmd.cursors || [], cursorsNotFound: [], cursorsAlive: [], cursorsUnknown: [] }),

  insert(cmd, db) {
    const docs = collection(cmd, db, cmd.insert);
    const writeErrors = [];
    let n = 0;
    for (const [index, given] of cmd.documents.entries()) {
      const doc = given._id === undefined ? { _id: new ObjectId(), ...given } : given;
      if (docs.some(d => sameValue(d._id, doc._id))) {
        writeErrors.push({ index, code: 11000, errmsg: `E11000 duplicate key error collection: ${db}.${cmd.insert} index: _id_` });
        if (cmd.ordered !== false) break;
      } else {
        docs.push(doc);
        n++;
      }
    }
    return writeErrors.length ? { n, writeErrors } : { n };
  },

  update(cmd, db) {
    const docs = collection(cmd, db, cmd.update);
    const upserted = [];
    let n = 0, nModified = 0;
    for (const [index, u] of cmd.updates.entries()) {
      const query = matcher(u.q);
      let matched = docs.filter(d => query.test(d));
      if (!u.multi) matched = matched.slice(0, 1);
      for (const doc of matched) {
        const before = BSON.serialize(doc);
        applyUpdate(doc, u.u);
        if (!before.equals(BSON.serialize(doc))) nModified++;
      }
      n += matched.length;
      if (!matched.length && u.upsert) {
        const doc = upsertBase(u.q);
        applyUpdate(doc, u.u);
        if (doc._id === undefined) doc._id = new ObjectId();
        docs.push(doc);
        upserted.push({ index, _id: doc._id });
        n++;
      }
    }
    return upserted.length ? { n, nModified, upserted } : { n, nModified };
  },

  delete(cmd, db) {
    const docs = collection(cmd, db, cmd.delete);
    let n = 0;
    for (const d of cmd.deletes) {
      const query = matcher(d.q);
      for (let i = 0; i < docs.length;) {
        if (!query.test(docs[i])) { i++; continue; }
        docs.splice(i, 1);
        n++;
        if (Number(d.limit) === 1) break;
      }
    }
    return { n };
  },

  count(cmd, db) {
    const query = matcher(cmd.query);
    let docs = collection(cmd, db, cmd.count).filter(d => query.test(d)).slice(Number(cmd.skip || 0));
    if (cmd.limit) docs = docs.slice(0, Math.abs(Number(cmd.limit)));
    return { n: docs.length };
  },

  aggregate: (cmd, db) => batch(db, cmd.aggregate, mingo.aggregate(collection(cmd, db, cmd.aggregate), cmd.pipeline || [])),

  committransaction(cmd) {
    const txn = transactions.get(sessionKey(cmd));
    if (txn) {
      for (const [ns, docs] of txn.collections) committed.set(ns, docs);
      txn.collections = new Map();
    }
    return {};
  },
  aborttransaction(cmd) {
    transactions.delete(sessionKey(cmd));
    return {};
  },

  drop(cmd, db) {
    committed.delete(`${db}.${cmd.drop}`);
    return { ns: `${db}.${cmd.drop}` };
  },
  dropdatabase(cmd, db) {
    for (const ns of [...committed.keys()]) if (ns.startsWith(`${db}.`)) committed.delete(ns);
    return { dropped: db };
  },
};

function run(cmd, db) {
  const name = Object.keys(cmd)[0];
  const handler = commands[name.toLowerCase()];
  try {
    if (!handler) fail(59, 'CommandNotFound', `no such command: '${name}'`);
    return { ...handler(cmd, db), ok: 1 };
  } catch (error) {
    if (error && error.ok === 0) return error;
    return { ok: 0, code: 1, codeName: 'InternalError', errmsg: String(error && error.message || error) };
  }
}

function frame(responseTo, opCode, payload) {
  const header = Buffer.alloc(16);
  header.writeInt32LE(16 + payload.length, 0);
  header.writeInt32LE(nextRequestId++, 4);
  header.writeInt32LE(responseTo, 8);
  header.writeInt32LE(opCode, 12);
  return Buffer.concat([header, payload]);
}

function respond(msg) {
  const requestId = msg.readInt32LE(4);
  const opCode = msg.readInt32LE(12);
  if (opCode === 2004) { // OP_QUERY: flags, collection name, skip, return, query document
    const nameEnd = msg.indexOf(0, 20);
    const db = msg.toString('utf8', 20, nameEnd).split('.')[0];
    const at = nameEnd + 9;
    const query = BSON.deserialize(msg.subarray(at, at + msg.readInt32LE(at)));
    const head = Buffer.alloc(20); // flags, cursor id, starting from, number returned
    head.writeInt32LE(1, 16);
    return frame(requestId, 1, Buffer.concat([head, BSON.serialize(run(query.$query || query, db))]));
  }
  if (opCode === 2013) { // OP_MSG: flags, a kind-0 body and kind-1 document sequences
    const end = msg.readUInt32LE(16) & 1 ? msg.length - 4 : msg.length;
    const sequences = {};
    let body, at = 20;
    while (at < end) {
      const kind = msg[at++];
      const size = msg.readInt32LE(at);
      if (kind === 0) {
        body = BSON.deserialize(msg.subarray(at, at + size));
      } else {
        const idEnd = msg.indexOf(0, at + 4);
        const docs = (sequences[msg.toString('utf8', at + 4, idEnd)] = []);
        for (let p = idEnd + 1; p < at + size; p += msg.readInt32LE(p)) docs.push(BSON.deserialize(msg.subarray(p, p + msg.readInt32LE(p))));
      }
      at += size;
    }
    Object.assign(body, sequences);
    return frame(requestId, 2013, Buffer.concat([Buffer.alloc(5), BSON.serialize(run(body, body.$db))]));
  }
  return null;
}

const server = net.createServer(socket => {
  let pending = Buffer.alloc(0);
  socket.on('data', chunk => {
    pending = Buffer.concat([pending, chunk]);
    while (pending.length >= 4 && pending.length >= pending.readInt32LE(0)) {
      const length = pending.readInt32LE(0);
      const reply = respond(pending.subarray(0, length));
      pending = pending.subarray(length);
      if (reply) socket.write(reply);
    }
  });
  socket.on('error', () => socket.destroy());
});

server.listen(port, host, () => {
  port = server.address().port;
  me = `${host}:${port}`;
  console.log(`mongod stand-in listening on ${me}`);
});
