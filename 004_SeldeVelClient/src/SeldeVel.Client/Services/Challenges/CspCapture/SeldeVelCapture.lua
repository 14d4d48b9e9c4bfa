-- SeldeVel Capture: reports the player's laps, session boundaries, setup and driving aids to the SeldeVel Agent
-- through the capture channel (capture.lua). Values CSP does not expose stay absent, never guessed.

local capture = require('capture')

local PACKAGE_VERSION = '0.1.6'
local CAR = 0
local refreshTimer = 2
local watchTimer = 0
local lastControls = nil
local lastSpinners = nil

local function field(object, name)
  local ok, value = pcall(function () return object[name] end)
  if ok then return value end
  return nil
end

--- The driving aids and lap state CSP reports for the player's car.
local function observed()
  local car = ac.getCar(CAR)
  if not car then return { unavailable = true } end
  return {
    physicsAvailable = field(car, 'physicsAvailable'),
    isLastLapValid = field(car, 'isLastLapValid'),
    isLapValid = field(car, 'isLapValid'),
    brakeBiasRaw = field(car, 'brakeBias'),
    tractionControlModeRaw = field(car, 'tractionControlMode'),
    absModeRaw = field(car, 'absMode'),
    lapCount = field(car, 'lapCount'),
    lapTimeMs = field(car, 'lapTimeMs'),
    previousLapTimeMs = field(car, 'previousLapTimeMs'),
    resetCounter = field(car, 'resetCounter'),
  }
end

local function spinners()
  local ok, list = pcall(ac.getSetupSpinners)
  if not ok or type(list) ~= 'table' then return nil end
  local result = {}
  for _, spinner in ipairs(list) do
    local name = field(spinner, 'name')
    if name then result[#result + 1] = { name = name, value = field(spinner, 'value') } end
  end
  return result
end

local function sendSetup()
  local payload = { controls = observed(), spinners = spinners() }
  local ok, ini = pcall(ac.stringifyCurrentSetup)
  local limit = capture.limit('maxSetupBytes')
  if not ok or type(ini) ~= 'string' or #ini == 0 then
    payload.iniStatus = 'unavailable'
  elseif limit and #ini >= limit then
    payload.iniStatus = 'too_large'
  else
    payload.iniStatus = 'observed'
    payload.rawIni = ini
  end
  lastSpinners = JSON.stringify(payload.spinners or {})
  capture.send('setup_snapshot', payload)
end

local function sendControls(force)
  local values = observed()
  local key = JSON.stringify({ values.physicsAvailable, values.brakeBiasRaw, values.tractionControlModeRaw, values.absModeRaw,
    values.isLapValid, values.lapCount, values.resetCounter })
  if force or key ~= lastControls then
    lastControls = key
    capture.send('effective_controls', { observed = values })
  end
end

ac.onLapCompleted(CAR, function (carIndex, lapTimeMs, valid, cuts)
  local car = ac.getCar(carIndex)
  capture.send('lap_completed_raw', {
    carIndex = carIndex,
    lapTimeMs = lapTimeMs,
    lapCountRaw = car and field(car, 'lapCount'),
    validRaw = valid,
    cutsRaw = cuts,
    observed = observed(),
  })
end)

ac.onSessionStart(function (sessionIndex, restarted)
  capture.send('session_boundary_raw', { kind = restarted and 'restart' or 'session_start', sessionIndex = sessionIndex })
  sendSetup()
  sendControls(true)
end)

ac.onCarJumped(CAR, function (carIndex)
  capture.send('session_boundary_raw', { kind = 'car_jumped', carIndex = carIndex })
end)

function script.update(dt)
  refreshTimer = refreshTimer + dt
  if refreshTimer >= 2 then
    refreshTimer = 0
    if capture.refresh() then
      capture.send('hello', {
        appId = 'SeldeVelCapture',
        packageVersion = PACKAGE_VERSION,
        sessionNonce = capture.nonce(),
        cspVersion = ac.getPatchVersion(),
        cspBuild = tostring(ac.getPatchVersionCode()),
      })
      sendSetup()
      sendControls(true)
    end
  end
  if not capture.connected() then return end
  watchTimer = watchTimer + dt
  if watchTimer < 0.5 then return end
  watchTimer = 0
  sendControls(false)
  if JSON.stringify(spinners() or {}) ~= lastSpinners then sendSetup() end
end
