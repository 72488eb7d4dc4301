sc.exe delete KProxyAgent
