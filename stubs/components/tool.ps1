# Stand-in for a Zallenex tool: a small HTTP server on 127.0.0.1:<Port> that answers GET on the
# tool's health path (/companion/health for music, else /health) with 200 JSON until it is ended.
param([int]$Port)
$health = if ((Split-Path -Leaf $PSScriptRoot) -eq 'music') { '/companion/health' } else { '/health' }
$listener = [Net.HttpListener]::new()
$listener.Prefixes.Add("http://127.0.0.1:$Port/")
$listener.Start()
while ($true)
{
    $context = $listener.GetContext()
    $found = $context.Request.HttpMethod -eq 'GET' -and $context.Request.Url.AbsolutePath -eq $health
    $body = [Text.Encoding]::UTF8.GetBytes($(if ($found) { '{"status":"ok"}' } else { '{"status":"not found"}' }))
    $context.Response.StatusCode = if ($found) { 200 } else { 404 }
    $context.Response.ContentType = 'application/json'
    $context.Response.OutputStream.Write($body, 0, $body.Length)
    $context.Response.Close()
}
