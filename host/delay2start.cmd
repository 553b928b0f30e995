@echo off
rem Started by CheckUpdate after an update: waits until the old lobby has ended, then starts it again.
cd /d "%~dp0"
ping -n 6 127.0.0.1 >nul
start "" "%~dp0GameCenter.exe"
