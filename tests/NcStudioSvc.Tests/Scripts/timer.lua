function OnTimer(interval)
    local f = io.open("ticks.txt", "a")
    f:write(interval, "\n")
    f:close()
end
