# Prepares or starts one Zallenex tool for ZallenexLocal, with the settings in components.json
# beside it. Prepare fetches the tool's files into its folder (music checks the memory first),
# reporting the bytes in .runtime/model-progress.json, and creates the ready marker last. Start runs
# the tool on its port and returns once the port accepts connections. A failure writes a message
# to standard error and exits 1.
param([Parameter(Mandatory)][string]$Tool, [Parameter(Mandatory)][string]$Action)
$ErrorActionPreference = 'Stop'
trap { [Console]::Error.WriteLine($_.Exception.Message); exit 1 }
$component = (Get-Content -Raw (Join-Path $PSScriptRoot 'components.json') | ConvertFrom-Json).$Tool
$folder = [IO.Path]::Combine([Environment]::GetFolderPath('LocalApplicationData', 'DoNotVerify'),
    'ZallenexLocalData', $Tool)

if ($Action -eq 'Prepare')
{
    if ($component.memoryMinimum)
    {
        $memory = if ($IsLinux) { 1KB * [long]((Get-Content /proc/meminfo -TotalCount 1) -replace '\D') }
            else { (Get-CimInstance Win32_ComputerSystem).TotalPhysicalMemory }
        if ($memory -lt $component.memoryMinimum)
        {
            throw ("Ovo računalo ima {0:N1} GB memorije, a model treba najmanje {1:N1} GB." -f
                ($memory / 1GB), ($component.memoryMinimum / 1GB))
        }
    }
    $progress = [IO.Path]::Combine($folder, '.runtime', 'model-progress.json')
    New-Item -ItemType Directory -Force (Split-Path $progress) | Out-Null
    $total = 0
    foreach ($file in $component.files)
    {
        $request = [Net.WebRequest]::Create($component.source + $file)
        $request.Method = 'HEAD'
        $response = $request.GetResponse()
        $total += $response.ContentLength
        $response.Close()
    }
    $loaded = 0
    $buffer = New-Object byte[] 65536
    $clock = [Diagnostics.Stopwatch]::StartNew()
    foreach ($file in $component.files)
    {
        $response = [Net.WebRequest]::Create($component.source + $file).GetResponse()
        $target = [IO.File]::Create((Join-Path $folder $file))
        try
        {
            $source = $response.GetResponseStream()
            while (($read = $source.Read($buffer, 0, $buffer.Length)) -gt 0)
            {
                $target.Write($buffer, 0, $read)
                $loaded += $read
                # At most twice a second, and once at the end, the program reads this report.
                if ($clock.ElapsedMilliseconds -ge 500 -or $loaded -eq $total)
                {
                    [IO.File]::WriteAllText($progress, "{""stage"":""downloading"",""loaded"":$loaded,""total"":$total}")
                    $clock.Restart()
                }
            }
        }
        finally { $target.Close(); $response.Close() }
    }
    New-Item -ItemType File -Force (Join-Path $folder '.zallenex-ready') | Out-Null
    exit 0
}

# The tool's output goes to log files in its folder, so it never holds this script's error pipe.
$start = Join-Path $folder $component.start
$run = @{ FilePath = $start; ArgumentList = "-Port $($component.port)"; WorkingDirectory = $folder; PassThru = $true
    RedirectStandardOutput = Join-Path $folder 'tool.log'; RedirectStandardError = Join-Path $folder 'tool-error.log' }
if ($start -like '*.ps1')
{
    $run.ArgumentList = "-NoProfile -File `"$start`" " + $run.ArgumentList
    $run.FilePath = (Get-Command pwsh, powershell -ErrorAction Ignore)[0].Source
}
$process = Start-Process @run
$deadline = (Get-Date).AddSeconds(60)
while (-not $process.HasExited -and (Get-Date) -lt $deadline)
{
    $client = New-Object Net.Sockets.TcpClient
    try { $client.Connect('127.0.0.1', $component.port); exit 0 }
    catch { Start-Sleep -Milliseconds 500 }
    finally { $client.Close() }
}
if ($process.HasExited) { throw "Alat se zatvorio prije nego što se javio na portu $($component.port)." }
throw "Alat se nije javio na portu $($component.port) unutar 60 sekundi."
