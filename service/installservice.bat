sc.exe create KProxyAgent binPath= "%CD%\KProxyAgent.exe service" start= auto
