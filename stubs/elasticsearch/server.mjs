// Stand-in for the Elasticsearch server, for ElasticSearchUtils' calls only.
//
// It answers the few REST calls that src/ElasticSearchUtils.cs makes through the NEST 7.17 client,
// in the JSON shapes an Elasticsearch 7.17 node gives, so that the client takes every answer as
// valid:
//   GET  /                         cluster info (NEST's product check reads it first)
//   HEAD /{index}                  index exists: 200 or 404, empty body
//   PUT  /{index}                  create index with the settings + mappings body
//   PUT  /{index}/_doc/{id}        index a document by id (?refresh=... is accepted and ignored)
//   POST /_sql                     Elasticsearch SQL, {"query": "...", "fetch_size": n}
// and, to help tests look and clean up: GET /{index}, DELETE /{index}, GET /{index}/_doc/{id},
// POST /{index}/_doc, POST /{index}/_refresh.
//
// Documents are kept in memory per index and are lost when the process ends. A written document is
// searchable at once (real Elasticsearch makes it searchable only after the next refresh).
// The SQL is run by alasql over the stored documents of the index named in the FROM clause.
// Every response carries the header X-Elastic-Product: Elasticsearch.
//
// Environment: ELASTIC_PORT (default 9200). If ELASTIC_USER and ELASTIC_PASSWORD are both set,
// requests must carry those basic-auth credentials (401 otherwise); if not, any or no credentials
// are accepted.

import http from 'node:http';
import crypto from 'node:crypto';
import alasql from 'alasql';

const HOST = '127.0.0.1';
const PORT = Number.parseInt(process.env.ELASTIC_PORT ?? '9200', 10);
const AUTH_USER = process.env.ELASTIC_USER;
const AUTH_PASSWORD = process.env.ELASTIC_PASSWORD;

const CLUSTER_UUID = crypto.randomUUID().replace(/-/g, '').slice(0, 22);
const VERSION = '7.17.5';

/** index name -> { uuid, settings, mappings, docs: Map(id -> {source, version, seqNo}), seqNo } */
const indices = new Map();

// ---------------------------------------------------------------------------------------------
// Responses

function esError(status, type, reason, extra = {}) {
  const cause = { type, reason, ...extra };
  return { status, body: { error: { root_cause: [cause], ...cause }, status } };
}

function send(req, res, status, body, extraHeaders = {}) {
  // With EnableApiVersioningHeader the client asks for the 7.x compatible media type; answer in
  // the media type that was asked for, as Elasticsearch does.
  const accept = String(req.headers['accept'] ?? '');
  const contentType = /compatible-with=/i.test(accept)
    ? 'application/vnd.elasticsearch+json;compatible-with=7'
    : 'application/json; charset=UTF-8';
  const text = body === undefined || req.method === 'HEAD' ? '' : JSON.stringify(body);
  res.writeHead(status, {
    'X-Elastic-Product': 'Elasticsearch',
    'Content-Type': contentType,
    'Content-Length': Buffer.byteLength(text),
    ...extraHeaders,
  });
  res.end(text);
}

// ---------------------------------------------------------------------------------------------
// Index helpers

function invalidIndexName(name) {
  const bad = (why) => esError(400, 'invalid_index_name_exception', `Invalid index name [${name}], ${why}`,
    { index_uuid: '_na_', index: name });
  if (name !== name.toLowerCase()) return bad('must be lowercase');
  if (/[\\/*?"<>| ,#:]/.test(name)) return bad('must not contain the following characters [ , ", *, \\, <, |, ,, >, /, ?, :, #]');
  if (/^[-_+]/.test(name)) return bad("must not start with '_', '-', or '+'");
  if (name === '.' || name === '..') return bad("must not be '.' or '..'");
  if (Buffer.byteLength(name) > 255) return bad('index name is too long');
  return null;
}

function indexNotFound(name) {
  return esError(404, 'index_not_found_exception', `no such index [${name}]`,
    { 'resource.type': 'index_or_alias', 'resource.id': name, index_uuid: '_na_', index: name });
}

function createIndex(name, body) {
  const index = {
    uuid: crypto.randomUUID().replace(/-/g, '').slice(0, 22),
    settings: body?.settings ?? {},
    mappings: { properties: {}, ...(body?.mappings ?? {}) },
    docs: new Map(),
    seqNo: 0,
  };
  index.mappings.properties ??= {};
  indices.set(name, index);
  return index;
}

function replicas(index) {
  const s = index.settings;
  const n = s['index.number_of_replicas'] ?? s.number_of_replicas ?? s.index?.number_of_replicas ?? 1;
  return Number(n) || 0;
}

const DATE_LIKE = /^\d{4}-\d{2}-\d{2}([T ]\d{2}:\d{2}(:\d{2}(\.\d+)?)?(Z|[+-]\d{2}:?\d{2})?)?$/;

function inferFieldType(value) {
  if (Array.isArray(value)) return value.length ? inferFieldType(value[0]) : null;
  if (value === null || value === undefined) return null;
  switch (typeof value) {
    case 'string': return DATE_LIKE.test(value) ? 'date' : 'text';
    case 'number': return Number.isInteger(value) ? 'long' : 'float';
    case 'boolean': return 'boolean';
    case 'object': return 'object';
    default: return null;
  }
}

// Dynamic mapping: a top-level field the mapping does not know yet is added on first write.
function addDynamicMappings(index, source) {
  const props = index.mappings.properties;
  for (const [field, value] of Object.entries(source)) {
    if (props[field]) continue;
    const type = inferFieldType(value);
    if (type === 'text') props[field] = { type: 'text', fields: { keyword: { type: 'keyword', ignore_above: 256 } } };
    else if (type) props[field] = { type };
  }
}

function indexDocument(name, id, source, opType) {
  if (source === null || typeof source !== 'object' || Array.isArray(source)) {
    return esError(400, 'mapper_parsing_exception', 'failed to parse, document is empty');
  }
  let index = indices.get(name);
  if (!index) {
    const invalid = invalidIndexName(name);
    if (invalid) return invalid;
    index = createIndex(name, null); // automatic index creation, as Elasticsearch does by default
  }
  const existing = index.docs.get(id);
  if (existing && opType === 'create') {
    return esError(409, 'version_conflict_engine_exception',
      `[${id}]: version conflict, document already exists (current version [${existing.version}])`,
      { index_uuid: index.uuid, shard: '0', index: name });
  }
  addDynamicMappings(index, source);
  const version = existing ? existing.version + 1 : 1;
  const seqNo = index.seqNo++;
  index.docs.set(id, { source, version, seqNo });
  const total = 1 + replicas(index);
  return {
    status: existing ? 200 : 201,
    body: {
      _index: name,
      _type: '_doc',
      _id: id,
      _version: version,
      result: existing ? 'updated' : 'created',
      _shards: { total, successful: 1, failed: 0 },
      _seq_no: seqNo,
      _primary_term: 1,
    },
  };
}

// ---------------------------------------------------------------------------------------------
// SQL

const SQL_TYPES = {
  date: 'datetime', date_nanos: 'datetime', text: 'text', keyword: 'keyword', constant_keyword: 'constant_keyword',
  wildcard: 'keyword', long: 'long', integer: 'integer', short: 'short', byte: 'byte', double: 'double',
  float: 'float', half_float: 'half_float', scaled_float: 'scaled_float', unsigned_long: 'unsigned_long',
  boolean: 'boolean', ip: 'ip', binary: 'binary', object: 'object', nested: 'nested', geo_point: 'geo_point',
  geo_shape: 'geo_shape', shape: 'shape', version: 'version',
};

class SqlError extends Error {
  constructor(type, reason) { super(reason); this.type = type; }
}

function isWordChar(c) { return /[A-Za-z0-9_@]/.test(c); }

/**
 * Rewrites Elasticsearch SQL into alasql SQL:
 *  - "double quoted" identifiers become `backquoted` ones (in alasql double quotes make a string);
 *  - each table name after FROM (quoted or not, such as my-index or logs.2024) becomes a ? parameter
 *    bound to that index's documents;
 *  - each ? placeholder outside a string is bound to the next value of the request's "params".
 * Returns { sql, tables: [names in FROM order], paramSlots: ['table:n' | 'param:n' in ? order] }.
 */
function rewriteSql(input) {
  let out = '';
  const tables = [];
  const slots = [];
  let paramCount = 0;
  let i = 0;
  const n = input.length;

  const readQuoted = (quote) => { // at input[i] === quote; returns the unescaped text
    let text = '';
    i++;
    for (;;) {
      if (i >= n) throw new SqlError('parsing_exception', `line 1:${i + 1}: unterminated quoted text`);
      if (input[i] === quote) {
        if (input[i + 1] === quote) { text += quote; i += 2; continue; }
        i++;
        return text;
      }
      text += input[i++];
    }
  };
  const backquote = (name) => '`' + name.replace(/`/g, '') + '`';

  while (i < n) {
    const c = input[i];
    if (c === "'") {
      const start = i;
      readQuoted("'");
      out += input.slice(start, i);
    } else if (c === '"') {
      out += backquote(readQuoted('"'));
    } else if (c === '`') {
      out += backquote(readQuoted('`'));
    } else if (c === '-' && input[i + 1] === '-') {
      while (i < n && input[i] !== '\n') i++;
    } else if (c === '/' && input[i + 1] === '*') {
      const end = input.indexOf('*/', i + 2);
      i = end < 0 ? n : end + 2;
      out += ' ';
    } else if (c === '?') {
      slots.push(`param:${paramCount++}`);
      out += '?';
      i++;
    } else if (isWordChar(c)) {
      const start = i;
      while (i < n && isWordChar(input[i])) i++;
      const word = input.slice(start, i);
      out += word;
      const prev = start > 0 ? input[start - 1] : ' ';
      if (word.toUpperCase() === 'FROM' && !isWordChar(prev) && prev !== '.') {
        // Table name: whitespace, then a quoted identifier or a run of characters up to the next
        // whitespace , ( ) or ; — a sub-query "FROM (" is left alone.
        let j = i;
        while (j < n && /\s/.test(input[j])) j++;
        if (j < n && input[j] !== '(') {
          out += input.slice(i, j);
          i = j;
          let name;
          if (input[i] === '"' || input[i] === '`') name = readQuoted(input[i]);
          else {
            const s = i;
            while (i < n && !/[\s,();]/.test(input[i])) i++;
            name = input.slice(s, i);
          }
          if (!name) throw new SqlError('parsing_exception', 'line 1:' + (i + 1) + ': missing table name after FROM');
          slots.push(`table:${tables.length}`);
          tables.push(name);
          out += '?';
        }
      }
    } else {
      out += c;
      i++;
    }
  }
  return { sql: out.trim().replace(/;+\s*$/, ''), tables, slots };
}

function globToRegExp(pattern) {
  return new RegExp('^' + pattern.split('*').map((p) => p.replace(/[.+?^${}()|[\]\\]/g, '\\$&')).join('.*') + '$');
}

/** Index names the FROM table names to; a name may be a pattern with * or a comma list. */
function resolveTable(name) {
  const names = [];
  for (const part of name.split(',').map((p) => p.trim()).filter(Boolean)) {
    if (part.includes('*')) {
      const re = globToRegExp(part);
      for (const indexName of indices.keys()) if (re.test(indexName) && !names.includes(indexName)) names.push(indexName);
    } else if (indices.has(part) && !names.includes(part)) names.push(part);
  }
  if (names.length === 0) throw new SqlError('verification_exception', `Found 1 problem\nline 1:1: Unknown index [${name}]`);
  return names;
}

/** Collects every column name the parsed statement refers to. */
function collectColumns(node, found, depth = 0) {
  if (!node || typeof node !== 'object' || depth > 60) return;
  if (Array.isArray(node)) { for (const item of node) collectColumns(item, found, depth + 1); return; }
  if (typeof node.columnid === 'string' && node.columnid !== '*') found.add(node.columnid);
  for (const key of Object.keys(node)) {
    if (key === 'from') continue; // the ? table parameters
    collectColumns(node[key], found, depth + 1);
  }
}

function paramValue(p) {
  return p !== null && typeof p === 'object' && 'value' in p ? p.value : p;
}

function sqlColumnType(indexList, field, rows, position) {
  for (const index of indexList) {
    const prop = index.mappings.properties?.[field];
    if (prop) return SQL_TYPES[prop.type ?? 'object'] ?? prop.type ?? 'object';
  }
  const value = rows.map((r) => r[position]).find((v) => v !== null && v !== undefined);
  if (value === undefined) return 'null';
  if (typeof value === 'number') return Number.isInteger(value) ? 'long' : 'double';
  if (typeof value === 'boolean') return 'boolean';
  if (typeof value === 'string') return 'keyword';
  return 'object';
}

function runSql(body) {
  if (!body || typeof body.query !== 'string' || !body.query.trim()) {
    throw new SqlError('parsing_exception', 'Required [query]');
  }
  if (body.cursor) throw new SqlError('illegal_argument_exception', 'cursors are not supported by this stand-in');
  const fetchSize = body.fetch_size === undefined ? 1000 : Number(body.fetch_size);
  if (!Number.isInteger(fetchSize) || fetchSize <= 0) {
    throw new SqlError('illegal_argument_exception', `[fetch_size] must be a positive integer, got [${body.fetch_size}]`);
  }
  const format = body.format;
  if (format !== undefined && format !== 'json') {
    throw new SqlError('illegal_argument_exception', `this stand-in answers only format [json], got [${format}]`);
  }

  const { sql, tables, slots } = rewriteSql(body.query);
  if (!/^\s*SELECT\b/i.test(sql)) throw new SqlError('parsing_exception', 'this stand-in runs SELECT statements only');
  if (tables.length === 0) throw new SqlError('parsing_exception', 'this stand-in needs a FROM clause');

  const tableIndexes = tables.map((t) => resolveTable(t).map((name) => indices.get(name)));
  const allIndexes = tableIndexes.flat();
  const userParams = Array.isArray(body.params) ? body.params.map(paramValue) : [];
  const params = slots.map((slot) => {
    const [kind, pos] = slot.split(':');
    if (kind === 'table') {
      return tableIndexes[Number(pos)].flatMap((index) => [...index.docs.values()].map((d) => structuredClone(d.source)));
    }
    if (Number(pos) >= userParams.length) throw new SqlError('parsing_exception', 'not enough [params] for the ? placeholders');
    return userParams[Number(pos)];
  });

  let statement;
  try {
    const ast = alasql.parse(sql);
    if (ast.statements.length !== 1) throw new Error('one statement at a time');
    statement = ast.statements[0];
  } catch (e) {
    throw new SqlError('parsing_exception', `line 1:1: ${String(e.message).split('\n').pop()}`);
  }

  // Field order: union of the documents' top-level field names, first seen first; an index with
  // no documents yet falls back to its mapping's fields.
  const fields = [];
  for (const index of allIndexes) for (const doc of index.docs.values()) {
    for (const f of Object.keys(doc.source)) if (!fields.includes(f)) fields.push(f);
  }
  if (fields.length === 0) for (const index of allIndexes) {
    for (const f of Object.keys(index.mappings.properties ?? {})) if (!f.startsWith('_') && !fields.includes(f)) fields.push(f);
  }

  // Elasticsearch SQL rejects unknown columns (identifiers are case sensitive); do the same.
  const known = new Set(fields);
  for (const index of allIndexes) for (const f of Object.keys(index.mappings.properties ?? {})) known.add(f);
  for (const col of statement.columns ?? []) if (col.as) known.add(col.as);
  const referenced = new Set();
  collectColumns({ columns: statement.columns, where: statement.where, group: statement.group,
    having: statement.having, order: statement.order }, referenced);
  for (const name of referenced) {
    if (known.has(name)) continue;
    const near = [...known].find((k) => k.toLowerCase() === name.toLowerCase());
    const at = body.query.indexOf(name);
    throw new SqlError('verification_exception',
      `Found 1 problem\nline 1:${at < 0 ? 1 : at + 1}: Unknown column [${name}]${near ? `, did you mean [${near}]?` : ''}`);
  }

  let result;
  try {
    result = alasql(sql.replace(/^\s*SELECT\b/i, 'SELECT RECORDSET'), params);
  } catch (e) {
    throw new SqlError('parsing_exception', `line 1:1: ${String(e.message).split('\n').pop()}`);
  }

  const selectsStar = (statement.columns ?? []).some((c) => c.columnid === '*' && !c.tableid && !c.aggregatorid);
  let names;
  if (selectsStar) {
    names = [];
    for (const col of statement.columns) {
      if (col.columnid === '*' && !col.aggregatorid) { for (const f of fields) if (!names.includes(f)) names.push(f); }
      else names.push(col.as ?? col.columnid ?? col.toString());
    }
  } else {
    names = (result.columns ?? []).map((c) => c.columnid);
  }
  const rows = result.data.slice(0, fetchSize).map((r) => names.map((name) => (r[name] === undefined ? null : r[name])));
  const columns = names.map((name, pos) => ({ name, type: sqlColumnType(allIndexes, name, rows, pos) }));
  return { columns, rows };
}

// ---------------------------------------------------------------------------------------------
// Routing

function readBody(req) {
  return new Promise((resolve, reject) => {
    const chunks = [];
    req.on('data', (c) => chunks.push(c));
    req.on('end', () => resolve(Buffer.concat(chunks).toString('utf8')));
    req.on('error', reject);
  });
}

function parseJson(text) {
  if (!text.trim()) return { value: undefined };
  try { return { value: JSON.parse(text) }; } catch (e) {
    return { error: esError(400, 'parse_exception', `request body is not valid JSON: ${e.message}`) };
  }
}

function authorised(req) {
  if (!AUTH_USER || AUTH_PASSWORD === undefined) return true;
  const header = String(req.headers['authorization'] ?? '');
  const m = /^Basic\s+(.+)$/i.exec(header);
  if (!m) return false;
  return Buffer.from(m[1], 'base64').toString('utf8') === `${AUTH_USER}:${AUTH_PASSWORD}`;
}

async function handle(req) {
  const url = new URL(req.url, `http://${HOST}`);
  const parts = url.pathname.split('/').filter(Boolean).map(decodeURIComponent);
  const method = req.method;
  const text = await readBody(req);

  if (!authorised(req)) {
    return {
      ...esError(401, 'security_exception', `unable to authenticate user for REST request [${url.pathname}]`,
        { header: { 'WWW-Authenticate': ['Basic realm="security" charset="UTF-8"'] } }),
      headers: { 'WWW-Authenticate': 'Basic realm="security" charset="UTF-8"' },
    };
  }

  // GET / : cluster info
  if (parts.length === 0 && (method === 'GET' || method === 'HEAD')) {
    return {
      status: 200,
      body: {
        name: 'stand-in-node',
        cluster_name: 'elasticsearch-stand-in',
        cluster_uuid: CLUSTER_UUID,
        version: {
          number: VERSION,
          build_flavor: 'default',
          build_type: 'tar',
          build_hash: 'e9d8a3b1b0f4c1e3a5d3f0a7e1c2b3d4e5f6a7b8',
          build_date: '2022-06-23T22:48:02.094570457Z',
          build_snapshot: false,
          lucene_version: '8.11.1',
          minimum_wire_compatibility_version: '6.8.0',
          minimum_index_compatibility_version: '6.0.0-beta1',
        },
        tagline: 'You Know, for Search',
      },
    };
  }

  // /_sql
  if (parts[0] === '_sql' && parts.length === 1) {
    if (method !== 'POST' && method !== 'GET') return noHandler(url, method);
    const parsed = parseJson(text);
    if (parsed.error) return parsed.error;
    const format = url.searchParams.get('format');
    try {
      return { status: 200, body: runSql({ ...(parsed.value ?? {}), ...(format ? { format } : {}) }) };
    } catch (e) {
      if (e instanceof SqlError) return esError(400, e.type, e.message);
      return esError(500, 'exception', String(e?.message ?? e));
    }
  }

  if (parts.length === 0 || parts[0].startsWith('_')) return noHandler(url, method);
  const name = parts[0];

  // /{index}
  if (parts.length === 1) {
    const index = indices.get(name);
    if (method === 'HEAD') return { status: index ? 200 : 404 };
    if (method === 'GET') {
      if (!index) return indexNotFound(name);
      return { status: 200, body: { [name]: { aliases: {}, mappings: index.mappings,
        settings: { index: { uuid: index.uuid, provided_name: name, ...index.settings } } } } };
    }
    if (method === 'PUT') {
      const invalid = invalidIndexName(name);
      if (invalid) return invalid;
      if (index) {
        return esError(400, 'resource_already_exists_exception', `index [${name}/${index.uuid}] already exists`,
          { index_uuid: index.uuid, index: name });
      }
      const parsed = parseJson(text);
      if (parsed.error) return parsed.error;
      createIndex(name, parsed.value);
      return { status: 200, body: { acknowledged: true, shards_acknowledged: true, index: name } };
    }
    if (method === 'DELETE') {
      if (!index) return indexNotFound(name);
      indices.delete(name);
      return { status: 200, body: { acknowledged: true } };
    }
    return noHandler(url, method);
  }

  // /{index}/_refresh
  if (parts.length === 2 && parts[1] === '_refresh' && (method === 'POST' || method === 'GET')) {
    const index = indices.get(name);
    if (!index) return indexNotFound(name);
    return { status: 200, body: { _shards: { total: 1 + replicas(index), successful: 1, failed: 0 } } };
  }

  // /{index}/_doc and /{index}/_doc/{id}, /{index}/_create/{id}
  if ((parts[1] === '_doc' || parts[1] === '_create') && parts.length <= 3) {
    const id = parts[2];
    if ((method === 'PUT' || method === 'POST') && (id !== undefined || (parts[1] === '_doc' && method === 'POST'))) {
      const parsed = parseJson(text);
      if (parsed.error) return parsed.error;
      const opType = parts[1] === '_create' ? 'create' : url.searchParams.get('op_type');
      const docId = id ?? crypto.randomBytes(15).toString('base64url').slice(0, 20);
      return indexDocument(name, docId, parsed.value ?? null, opType);
    }
    if ((method === 'GET' || method === 'HEAD') && id !== undefined && parts[1] === '_doc') {
      const index = indices.get(name);
      if (!index) return indexNotFound(name);
      const doc = index.docs.get(id);
      if (!doc) return { status: 404, body: { _index: name, _type: '_doc', _id: id, found: false } };
      return { status: 200, body: { _index: name, _type: '_doc', _id: id, _version: doc.version,
        _seq_no: doc.seqNo, _primary_term: 1, found: true, _source: doc.source } };
    }
  }

  return noHandler(url, method);
}

function noHandler(url, method) {
  return { status: 405, body: { error: `Incorrect HTTP method for uri [${url.pathname}${url.search}] and method [${method}], this stand-in answers only ElasticSearchUtils' calls`, status: 405 } };
}

const server = http.createServer(async (req, res) => {
  try {
    const r = await handle(req);
    send(req, res, r.status, r.body, r.headers);
  } catch (e) {
    const r = esError(500, 'exception', String(e?.message ?? e));
    send(req, res, r.status, r.body);
  }
});

server.listen(PORT, HOST, () => {
  console.log(`elasticsearch stand-in listening on ${HOST}:${server.address().port}`);
});

for (const signal of ['SIGINT', 'SIGTERM']) process.on(signal, () => {
  server.close(() => process.exit(0));
  server.closeAllConnections();
});
