kpagent.exe
