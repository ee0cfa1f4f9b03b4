@echo off
rem The updater, run by the service (Bootstrap/ServiceWorkflows.cs, StartUpdater) from the temporary folder
rem where the update package was extracted into latestService\:
rem     updater.bat SERVICE_FOLDER USER
rem On Windows the service runs as "AlbeVex Service" (Service/Program.cs), started with its own
rem arguments: it is stopped, the package is put in place of the service folder, and it is started again.
sc stop "AlbeVex Service" >nul
:wait
sc query "AlbeVex Service" | find "STOPPED" >nul || (timeout /t 1 /nobreak >nul & goto wait)
xcopy latestService "%~1" /E /I /Y /Q >nul
sc start "AlbeVex Service" >nul
