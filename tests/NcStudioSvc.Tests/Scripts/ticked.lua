for _ = 1, 50 do
    local f = io.open("ticks.txt")
    if f and f:read("a"):find("100\n100\n") then return true end
    if f then f:close() end
    os.execute("sleep 0.1")
end
return false
