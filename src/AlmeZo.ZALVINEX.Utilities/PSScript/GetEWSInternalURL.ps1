# Prints the organization's EWS internal URLs, joined by ';' (read by NotificationEWS).
(Get-WebServicesVirtualDirectory | ForEach-Object { [string]$_.InternalUrl }) -join ';'
