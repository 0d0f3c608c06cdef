# Prints the organization's EWS internal URLs, joined by ';', asking over TLS 1.2 (read by NotificationEWS).
[Net.ServicePointManager]::SecurityProtocol = [Net.SecurityProtocolType]::Tls12
(Get-WebServicesVirtualDirectory | ForEach-Object { [string]$_.InternalUrl }) -join ';'
