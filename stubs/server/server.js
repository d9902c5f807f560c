// Small working replacement of the sensor server, which cannot be had here. It keeps sensors in
// memory and serves the app's live Socket.IO connection and its REST API (IEllebexServerApi).
//
//   node server.js PORT [SENSORS.json] [--token TOKEN]
//
// It listens on 127.0.0.1:PORT. SENSORS.json, when given, holds the sensors it starts with: an
// array in the SensorData shape (id, latitude, longitude, battery, status, snr, errorCount). With
// --token, a REST request or sensor-list request carrying another Authorization token is refused
// (401). It prints "listening PORT" once it is ready.
//
// Socket.IO: each connection gets "configuration" (server_api, rest_api, use_gcm); "get_sensors"
// ({token}) is answered with "sensor_list"; every change is broadcast as "sensor_updated"
// (SensorData) or "sensor_deleted" ({id}).
//
// REST (the routes of IEllebexServerApi):
//   POST   /api/sensors             create or update one sensor ({sensorId, latitude, longitude})
//   POST   /api/sensors/batch       create or update many; answers {"status": "200"}
//   POST   /api/sensors/delete      delete many (an array of ids)
//   GET    /api/sensors/:id         read one
//   DELETE /api/sensors/:id         delete one
//   PUT    /api/sensors/:id?latitude=&longitude=   move one
//   POST   /api/gcm                 register a push token ({registrationToken})
//
// What the field sensors do, for a run to drive (no token needed):
//   POST /field/alert   {id, status, persistent}  broadcasts "sensor_alert" (timeStamp: now, Unix ms)
//   POST /field/status  {id, status}              a sensor goes "online" or "offline"
//   GET  /field/gcm                               the push tokens registered so far, in order
'use strict';
const fs = require('fs');
const http = require('http');
const express = require('express');
const { Server } = require('socket.io');

const args = process.argv.slice(2);
const tokenAt = args.indexOf('--token');
const token = tokenAt >= 0 ? args.splice(tokenAt, 2)[1] : null;
const port = Number(args[0]);
const sensors = new Map();
const registrations = [];

if (args[1]) {
  for (const sensor of JSON.parse(fs.readFileSync(args[1], 'utf8'))) sensors.set(String(sensor.id), sensor);
}

const app = express();
const server = http.createServer(app);
const io = new Server(server);
app.use(express.json());

const allowed = (given) => token === null || given === token;

function save(id, latitude, longitude) {
  const sensor = sensors.get(id) ||
    { id, latitude, longitude, battery: 100, status: 'online', snr: 0, errorCount: 0 };
  Object.assign(sensor, { latitude, longitude });
  sensors.set(id, sensor);
  io.emit('sensor_updated', sensor);
}

function remove(id) {
  const existed = sensors.delete(id);
  if (existed) io.emit('sensor_deleted', { id });
  return existed;
}

app.use('/api', (req, res, next) => (allowed(req.get('Authorization') || '') ? next() : res.status(401).json({ status: '401' })));

app.post('/api/sensors', (req, res) => {
  save(String(req.body.sensorId), req.body.latitude, req.body.longitude);
  res.json({ status: '200' });
});
app.post('/api/sensors/batch', (req, res) => {
  for (const d of req.body) save(String(d.sensorId), d.latitude, d.longitude);
  res.json({ status: '200' });
});
app.post('/api/sensors/delete', (req, res) => {
  for (const id of req.body) remove(String(id));
  res.json({ status: '200' });
});
app.get('/api/sensors/:id', (req, res) => {
  const sensor = sensors.get(req.params.id);
  return sensor ? res.json(sensor) : res.status(404).json({ status: '404' });
});
app.delete('/api/sensors/:id', (req, res) =>
  (remove(req.params.id) ? res.json({ status: '200' }) : res.status(404).json({ status: '404' })));
app.put('/api/sensors/:id', (req, res) => {
  if (!sensors.has(req.params.id)) return res.status(404).json({ status: '404' });
  save(req.params.id, Number(req.query.latitude), Number(req.query.longitude));
  return res.json({ status: '200' });
});
app.post('/api/gcm', (req, res) => {
  registrations.push(req.body.registrationToken);
  res.json({ status: '200' });
});

app.post('/field/alert', (req, res) => {
  const { id, status, persistent } = req.body;
  io.emit('sensor_alert', { id: String(id), status, persistent: !!persistent, timeStamp: Date.now() });
  res.json({ status: '200' });
});
app.post('/field/status', (req, res) => {
  const sensor = sensors.get(String(req.body.id));
  if (!sensor) return res.status(404).json({ status: '404' });
  sensor.status = req.body.status;
  io.emit('sensor_updated', sensor);
  return res.json({ status: '200' });
});
app.get('/field/gcm', (req, res) => res.json(registrations));

io.on('connection', (socket) => {
  socket.emit('configuration', { server_api: 1, rest_api: 1, use_gcm: true });
  socket.on('get_sensors', (request) => {
    if (allowed((request && request.token) || '')) socket.emit('sensor_list', [...sensors.values()]);
  });
});

server.listen(port, '127.0.0.1', () => console.log('listening ' + server.address().port));
