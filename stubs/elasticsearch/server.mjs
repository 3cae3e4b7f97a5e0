// Stand-in for an Elasticsearch 7.17 server, answering only the calls src/ElasticSearchUtils.cs
// makes through the NEST 7.17 client:
//   GET  /                    cluster info (NEST's product check)
//   HEAD /{index}             index exists: 200 or 404
//   PUT  /{index}             create an index (400 resource_already_exists_exception if it exists)
//   PUT  /{index}/_doc/{id}   index a document by id (created or updated)
//   POST /_sql                {"query": "SELECT ...", "fetch_size": n}, run by alasql over the
//                             documents of the index named in FROM
// Documents live in memory and are searchable at once. Query strings are ignored.
// Every response carries X-Elastic-Product: Elasticsearch. Environment: ELASTIC_PORT (default 9200).

import http from 'node:http';
import alasql from 'alasql';

const HOST = '127.0.0.1';
const PORT = Number(process.env.ELASTIC_PORT || 9200);

/** index name -> Map(document id -> { source, version }) */
const indices = new Map();

const error = (status, type, reason) => ({ status, body: { error: { type, reason }, status } });

function columnType(value) {
  if (value === null) return 'null';
  if (typeof value === 'number') return Number.isInteger(value) ? 'long' : 'double';
  if (typeof value === 'string') return 'keyword';
  return typeof value === 'boolean' ? 'boolean' : 'object';
}

function runSql({ query, fetch_size: fetchSize = 1000 }) {
  // Elasticsearch SQL quotes identifiers with "..."; alasql takes those as strings, so they become
  // `...`. Each FROM table (quoted or not) becomes a ? bound to that index's documents.
  const tables = [];
  const sql = String(query ?? '').replace(
    /('(?:[^']|'')*')|\bFROM\s+("(?:[^"]|"")+"|[^\s,()";]+)|"((?:[^"]|"")*)"/gi,
    (match, string, table, identifier) => {
      if (string) return string;
      if (identifier !== undefined) return '`' + identifier.replace(/""/g, '"') + '`';
      const name = table.startsWith('"') ? table.slice(1, -1).replace(/""/g, '"') : table;
      const docs = indices.get(name);
      if (!docs) throw error(400, 'verification_exception', `Unknown index [${name}]`);
      tables.push([...docs.values()].map((d) => structuredClone(d.source)));
      return 'FROM ?';
    });
  if (!/^\s*SELECT\b/i.test(sql)) throw error(400, 'parsing_exception', 'only SELECT is supported');

  let result;
  try {
    result = alasql(sql.replace(/^\s*SELECT\b/i, 'SELECT RECORDSET'), tables);
  } catch (e) {
    throw error(400, 'parsing_exception', e.message);
  }
  const names = result.columns.map((c) => c.columnid);
  for (const row of result.data) for (const name of Object.keys(row)) if (!names.includes(name)) names.push(name);
  const rows = result.data.slice(0, fetchSize).map((row) => names.map((name) => row[name] ?? null));
  const columns = names.map((name) => ({ name, type: columnType(result.data.find((r) => r[name] != null)?.[name] ?? null) }));
  return { status: 200, body: { columns, rows } };
}

function handle(method, parts, body) {
  const [name, kind, id] = parts;
  const docs = indices.get(name);

  if (method === 'GET' && parts.length === 0) {
    return { status: 200, body: {
      name: 'stand-in', cluster_name: 'elasticsearch-stand-in',
      version: { number: '7.17.5', build_flavor: 'default' }, tagline: 'You Know, for Search',
    } };
  }
  if (method === 'POST' && name === '_sql' && parts.length === 1) return runSql(JSON.parse(body || '{}'));
  if (method === 'HEAD' && parts.length === 1) return { status: docs ? 200 : 404 };
  if (method === 'PUT' && parts.length === 1) {
    if (docs) return error(400, 'resource_already_exists_exception', `index [${name}] already exists`);
    indices.set(name, new Map());
    return { status: 200, body: { acknowledged: true, shards_acknowledged: true, index: name } };
  }
  if (method === 'PUT' && kind === '_doc' && parts.length === 3) {
    if (!docs) indices.set(name, new Map()); // Elasticsearch creates a missing index on first write
    const index = indices.get(name);
    const old = index.get(id);
    const version = (old?.version ?? 0) + 1;
    index.set(id, { source: JSON.parse(body), version });
    return { status: old ? 200 : 201, body: {
      _index: name, _type: '_doc', _id: id, _version: version, result: old ? 'updated' : 'created',
      _shards: { total: 1, successful: 1, failed: 0 },
    } };
  }
  return error(405, 'illegal_argument_exception', `no handler for [${method}] [/${parts.join('/')}]`);
}

const server = http.createServer(async (req, res) => {
  let body = '';
  req.setEncoding('utf8');
  for await (const chunk of req) body += chunk;
  const parts = req.url.split('?')[0].split('/').filter(Boolean).map(decodeURIComponent);
  let answer;
  try {
    answer = handle(req.method, parts, body);
  } catch (e) {
    answer = e.status ? e : error(400, 'parse_exception', e.message);
  }
  const text = answer.body === undefined || req.method === 'HEAD' ? '' : JSON.stringify(answer.body);
  res.writeHead(answer.status, {
    'X-Elastic-Product': 'Elasticsearch',
    'Content-Type': 'application/json; charset=UTF-8',
    'Content-Length': Buffer.byteLength(text),
  });
  res.end(text);
});

server.listen(PORT, HOST, () => console.log(`elasticsearch stand-in listening on ${HOST}:${PORT}`));
