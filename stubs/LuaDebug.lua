-- Stand-in for the remote Lua debugger module: it says where it would attach and attaches nowhere.
Debugger = {}

function Debugger.Start(host)
    print("LuaDebug stand-in: would attach to " .. tostring(host))
end

return Debugger
