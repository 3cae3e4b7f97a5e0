// Stand-in for the MongoDB server, for tests and the example: an in-memory
// MongoDB wire-protocol server (CongoServer from @push.rocks/smartmongo, built on
// bson + mingo). Not a database: data lives in memory and is lost on exit.
//
//   npm ci --ignore-scripts --prefix stubs/mongod
//   MONGOD_PORT=27017 node stubs/mongod/server.mjs
//
// Below, the gaps that real driver traffic (MongoDB .NET driver 3.x) hits are
// filled by wrapping CongoServer's engines and handlers; node_modules is untouched.
import * as congo from '@push.rocks/smartmongo/dist_ts/congodb/index.js';
import { Aggregator, Query, update as mingoUpdate } from 'mingo';
import { Context, evalExpr } from 'mingo/core';

const { CongoServer, CongoDuplicateKeyError, QueryEngine, UpdateEngine, AggregationEngine } = congo;
const { ObjectId, Binary, Long, EJSON } = congo.plugins.bson;
const host = '127.0.0.1';
const port = Number(process.env.MONGOD_PORT || 27017);
const server = new CongoServer({ host, port });
const storage = server.getStorage();
const handlers = server.commandRouter.handlers;

// --- mingo: $toString of an ObjectId is its hex string (LINQ `x.Id.ToString()`);
// $project keeps MongoDB's field order (_id first, then input order).
const getOperator = Context.prototype.getOperator;
Context.prototype.getOperator = function (type, name) {
  const op = getOperator.call(this, type, name);
  if (type === 'expression' && name === '$toString') {
    return (obj, expr, options) => {
      const v = evalExpr(obj, expr, options);
      return v instanceof ObjectId ? v.toHexString() : op(obj, { $literal: v }, options);
    };
  }
  if (type === 'pipeline' && name === '$project') {
    let input; // the lazy stream is pulled one document at a time
    return (coll, expr, options) => op(coll.map((d) => (input = d)), expr, options).map((out) => ordered(out, input, expr));
  }
  return op;
};
const ordered = (out, input, expr) => {
  const res = {};
  for (const k of ['_id', ...Object.keys(input), ...Object.keys(expr).map((f) => f.split('.')[0])]) {
    if (k in out && !(k in res)) res[k] = out[k];
  }
  return Object.assign(res, out);
};
// mingo compares same-class objects by toString(); a Binary's default one is lossy utf8.
const binToString = Binary.prototype.toString;
Binary.prototype.toString = function (enc) { return binToString.call(this, enc ?? 'hex'); };

// --- Engines: sort, projection, distinct, updates and $lookup through mingo.
const matchedBy = new WeakMap(); // document -> filter it matched (for positional `$` updates)
QueryEngine.filter = (docs, filter = {}) => {
  const q = new Query(filter);
  return docs.filter((d) => q.test(d) && matchedBy.set(d, filter));
};
QueryEngine.sort = (docs, sort) => new Aggregator([{ $sort: Array.isArray(sort) ? Object.fromEntries(sort) : sort }]).run(docs);
QueryEngine.project = (docs, projection) => new Aggregator([{ $project: projection }]).run(docs);
QueryEngine.distinct = (docs, field, filter = {}) =>
  new Aggregator([{ $match: filter }, { $project: { v: `$${field}` } }, { $unwind: '$v' }, { $group: { _id: '$v' } }])
    .run(docs).map((d) => d._id);
UpdateEngine.applyUpdate = (doc, update, arrayFilters) => {
  if (Array.isArray(update)) return new Aggregator(update).run([clone(doc)])[0];
  if (!Object.keys(update).some((k) => k.startsWith('$'))) return { _id: doc._id, ...update };
  const { $setOnInsert, ...ops } = update;
  const filter = matchedBy.get(doc);
  if (!filter && $setOnInsert) { // an upsert's new document; taken out so the handler won't add it flat
    ops.$set = { ...ops.$set, ...$setOnInsert };
    delete update.$setOnInsert;
  }
  const out = clone(doc);
  mingoUpdate(out, ops, arrayFilters, filter);
  return out;
};
AggregationEngine.executeLookup = (docs, spec, foreign) => new Aggregator([{ $lookup: { ...spec, from: foreign } }]).run(docs);
const aggregate = handlers.get('aggregate'); // let it fetch the collections of a $lookup inside a $facet too
aggregate.hasSpecialStages = (pipeline) => pipeline.some((s) => s.$lookup || s.$graphLookup || s.$unionWith || s.$facet);
const clone = (v) =>
  Array.isArray(v) ? v.map(clone) : v?.constructor === Object ? Object.fromEntries(Object.entries(v).map(([k, x]) => [k, clone(x)])) : v;

// --- Storage: any BSON value as _id (not only ObjectId), and unique indexes enforced.
const key = (id) => EJSON.stringify({ id }, { relaxed: true });
const duplicate = (db, coll, index, value) => new CongoDuplicateKeyError(
  `E11000 duplicate key error collection: ${db}.${coll} index: ${index} dup key: ${EJSON.stringify(value, { relaxed: true })}`);
const get = (doc, path) => path.split('.').reduce((o, k) => o?.[k], doc);
function checkUnique(db, coll, doc) {
  for (const idx of storage.indexes.get(db)?.get(coll) ?? []) {
    const fields = Object.keys(idx.key);
    const inIndex = (d) => !(idx.sparse && fields.every((f) => get(d, f) === undefined)) &&
      (!idx.partialFilterExpression || new Query(idx.partialFilterExpression).test(d));
    const value = (d) => key(fields.map((f) => get(d, f) ?? null));
    if (!idx.unique || idx.name === '_id_' || !inIndex(doc)) continue;
    const dup = [...storage.ensureCollection(db, coll).values()]
      .some((o) => key(o._id) !== key(doc._id) && inIndex(o) && value(o) === value(doc));
    if (dup) throw duplicate(db, coll, idx.name, Object.fromEntries(fields.map((f) => [f, get(doc, f) ?? null])));
  }
}
storage.insertOne = async (db, coll, doc) => {
  const docs = storage.ensureCollection(db, coll);
  if (docs.has(key(doc._id))) throw duplicate(db, coll, '_id_', { _id: doc._id });
  checkUnique(db, coll, doc);
  docs.set(key(doc._id), { ...doc });
  return docs.get(key(doc._id));
};
storage.findById = async (db, coll, id) => storage.ensureCollection(db, coll).get(key(id)) ?? null;
storage.deleteById = async (db, coll, id) => storage.ensureCollection(db, coll).delete(key(id));
storage.updateById = async (db, coll, id, doc) => {
  const docs = storage.ensureCollection(db, coll);
  if (!docs.has(key(id))) return false;
  checkUnique(db, coll, doc);
  docs.set(key(id), doc);
  return true;
};

// --- insert: keeps a falsy _id (0, ""), and puts a generated one first.
handlers.set('insert', { handle: async ({ database, command, documentSequences }) => {
  const docs = documentSequences?.get('documents') ?? command.documents ?? [];
  const writeErrors = [];
  let n = 0;
  await storage.createCollection(database, command.insert);
  for (const [index, doc] of docs.entries()) {
    try {
      await storage.insertOne(database, command.insert, '_id' in doc ? doc : { _id: new ObjectId(), ...doc });
      n++;
    } catch (e) {
      writeErrors.push({ index, code: e.code ?? 1, errmsg: e.message });
      if (command.ordered !== false) break;
    }
  }
  return writeErrors.length ? { ok: 1, n, writeErrors } : { ok: 1, n };
} });

// --- Index commands, straight on the storage's index list.
const cursor = (ns, firstBatch) => ({ ok: 1, cursor: { id: Long.fromNumber(0), ns, firstBatch } });
const indexCommand = (fn) => ({ handle: ({ database, command }) => fn(database, command) });
handlers.set('createIndexes', indexCommand(async (db, { createIndexes: coll, indexes }) => {
  const auto = !(await storage.collectionExists(db, coll));
  await storage.createCollection(db, coll);
  const before = (await storage.getIndexes(db, coll)).length;
  for (const { name, key: k, v, ns, ...options } of indexes) {
    const idxName = name ?? Object.entries(k).map(([f, d]) => `${f}_${d}`).join('_');
    if ((await storage.getIndexes(db, coll)).some((i) => i.name === idxName)) continue;
    await storage.saveIndex(db, coll, idxName, { key: k, ...options });
    try { for (const doc of await storage.findAll(db, coll)) checkUnique(db, coll, doc); }
    catch (e) { await storage.dropIndex(db, coll, idxName); throw e; }
  }
  const after = (await storage.getIndexes(db, coll)).length;
  return { ok: 1, numIndexesBefore: before, numIndexesAfter: after, createdCollectionAutomatically: auto };
}));
handlers.set('listIndexes', indexCommand(async (db, { listIndexes: coll }) => {
  if (!(await storage.collectionExists(db, coll))) return { ok: 0, errmsg: `ns does not exist: ${db}.${coll}`, code: 26, codeName: 'NamespaceNotFound' };
  const list = (await storage.getIndexes(db, coll)).map(({ name, key: k, ...o }) => ({ v: 2, key: k, name, ...(name === '_id_' ? {} : o) }));
  return cursor(`${db}.${coll}`, list);
}));
handlers.set('dropIndexes', indexCommand(async (db, { dropIndexes: coll, index }) => {
  const list = await storage.getIndexes(db, coll);
  const names = index === '*' ? list.map((i) => i.name).filter((n) => n !== '_id_')
    : [index].flat().map((x) => typeof x === 'string' ? x : list.find((i) => key(i.key) === key(x))?.name);
  for (const n of names) {
    if (!list.some((i) => i.name === n)) return { ok: 0, errmsg: `index not found with name [${n}]`, code: 27, codeName: 'IndexNotFound' };
    await storage.dropIndex(db, coll, n);
  }
  return { ok: 1, nIndexesWas: list.length };
}));

// --- Handshake: a one-member replica set, so that drivers allow transactions.
const hello = handlers.get('hello');
const me = `${host}:${port}`;
for (const name of ['hello', 'ismaster', 'isMaster']) {
  handlers.set(name, { handle: async (ctx) => ({ ...(await hello.handle(ctx)), setName: 'rs0', setVersion: 1, hosts: [me], primary: me, me, secondary: false }) });
}

// --- Every command: decimals become numbers (mingo's arithmetic and comparisons need
// them); transactions snapshot each database they touch, commit keeps, abort restores.
// No isolation: writes are visible at once, and an abort also undoes other sessions'
// writes to those databases made meanwhile.
const toNumbers = (v) => {
  if (v?._bsontype === 'Decimal128') return Number(v.toString());
  if (Array.isArray(v) || v?.constructor === Object) for (const k in v) v[k] = toNumbers(v[k]);
  return v;
};
const copyDb = (db) => {
  const docs = storage.databases.get(db);
  if (!docs) return null;
  return { docs: new Map([...docs].map(([c, m]) => [c, new Map(m)])), indexes: new Map([...storage.indexes.get(db)].map(([c, l]) => [c, [...l]])) };
};
const transactions = new Map(); // `${lsid}:${txnNumber}` -> Map(db -> copyDb(db) | null)
const route = server.commandRouter.route.bind(server.commandRouter);
server.commandRouter.route = async (msg) => {
  const { command, commandName, database } = msg;
  toNumbers(command);
  msg.documentSequences?.forEach((docs) => docs.forEach(toNumbers));
  const txn = command.autocommit === false ? `${command.lsid.id.toString('hex')}:${command.txnNumber}` : null;
  if (txn && command.startTransaction) transactions.set(txn, new Map());
  const snapshots = transactions.get(txn);
  if (commandName === 'commitTransaction' || commandName === 'abortTransaction') {
    if (commandName === 'abortTransaction') {
      for (const [db, copy] of snapshots ?? []) {
        if (copy) { storage.databases.set(db, copy.docs); storage.indexes.set(db, copy.indexes); }
        else { storage.databases.delete(db); storage.indexes.delete(db); }
      }
    }
    transactions.delete(txn);
    return { ok: 1 };
  }
  if (snapshots && !snapshots.has(database)) snapshots.set(database, copyDb(database));
  return route(msg);
};

await server.start();
console.log(`mongod stand-in listening on ${host}:${port}`);
for (const signal of ['SIGINT', 'SIGTERM']) process.on(signal, () => server.stop().then(() => process.exit(0)));
