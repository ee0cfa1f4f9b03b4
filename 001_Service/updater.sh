#!/bin/sh
# The updater, run by the service (Bootstrap/ServiceWorkflows.cs, StartUpdater) from the temporary folder
# where the update package was extracted into latestService/:
#     updater.sh SERVICE_FOLDER USER
# The service stops itself once this script has ended; the package is then put in place of the
# service folder and the service is started again for USER, with the output the service had.
service=$1
user=$2
pid=$PPID
(
  while kill -0 "$pid" 2>/dev/null; do sleep 1; done
  cp -R latestService/. "$service/"
  cd "$service" && exec dotnet Service.dll "$user"
) &
