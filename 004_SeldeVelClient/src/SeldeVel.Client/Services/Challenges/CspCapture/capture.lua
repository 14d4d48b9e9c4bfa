-- The SeldeVel Agent's capture channel as the app sees it. The Agent announces a loopback endpoint in
-- cfg/extension/state/lua/app/SeldeVelCapture/endpoint.json (endpoint, token header and token, session nonce,
-- limits) and rewrites it for every session; each observation is POSTed to it as one JSON envelope
-- {type, appEpochId, sequence, payload}, one at a time so the sequence arrives in order.

local M = {}

local descriptorPath = ac.getFolder(ac.FolderID.ExtCfgState) .. '/lua/app/SeldeVelCapture/endpoint.json'
local descriptorText = nil
local descriptor = nil
local epoch = nil
local sequence = 0
local queue = {}
local sending = false
local pendingGap = nil
local maxQueued = 256
local limitByType = { hello = 'maxHelloBytes', setup_snapshot = 'maxSetupBytes' }

local function newEpoch()
  return string.format('%08x%08x-%d', math.random(0, 0x7fffffff), math.random(0, 0x7fffffff), os.time())
end

--- Re-reads the descriptor; true when it names a new endpoint (the caller then says hello).
function M.refresh()
  local text = io.fileExists(descriptorPath) and io.load(descriptorPath) or nil
  if text == descriptorText then return false end
  descriptorText = text
  descriptor = nil
  queue = {}
  pendingGap = nil
  if not text then return false end
  local ok, parsed = pcall(JSON.parse, text)
  if not ok or type(parsed) ~= 'table' or not parsed.endpoint or not parsed.tokenHeader or not parsed.token then return false end
  descriptor = parsed
  epoch = newEpoch()
  sequence = 0
  return true
end

function M.connected() return descriptor ~= nil end

function M.nonce() return descriptor and descriptor.sessionNonce end

function M.limit(name) return descriptor and descriptor.limits and descriptor.limits[name] end

local function pump()
  if sending or #queue == 0 or not descriptor then return end
  local body = table.remove(queue, 1)
  local target = descriptor
  sending = true
  web.post(target.endpoint, { [target.tokenHeader] = target.token, ['Content-Type'] = 'application/json' }, body,
    function (err, response)
      sending = false
      if err or not response or response.status ~= 202 then pendingGap = pendingGap or 'csp_post_failed' end
      pump()
    end)
end

--- Queues one observation for the Agent; a lost one is reported as a coverage gap before the next.
function M.send(kind, payload)
  if not descriptor then return end
  if pendingGap and kind ~= 'coverage_gap' then
    local code = pendingGap
    pendingGap = nil
    M.send('coverage_gap', { code = code })
  end
  if #queue >= maxQueued then
    pendingGap = 'app_queue_overflow'
    return
  end
  local body = JSON.stringify({ type = kind, appEpochId = epoch, sequence = sequence + 1, payload = payload })
  local limit = M.limit(limitByType[kind] or 'maxEnvelopeBytes')
  if limit and #body > limit then
    pendingGap = kind .. '_too_large'
    return
  end
  sequence = sequence + 1
  queue[#queue + 1] = body
  pump()
end

return M
