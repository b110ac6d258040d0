namespace SyveVel
{
    /// <summary>
    /// The SQL and PowerShell texts that the agent runs on SQL Server hosts.
    /// Each text is put inside double quotes on a command line (sqlcmd.exe -Q "...", powershell.exe -Command "..."),
    /// so none of them may contain a double quote, and they hold no backslash (Mono splits the command line with
    /// shell rules, where a backslash inside double quotes can escape the next character).
    /// Parser reads what they print: keep the column names here and in Parser the same.
    /// </summary>
    public static class Script
    {
        /// <summary>
        /// Cumulative I/O of each database since the instance started, summed over its files:
        /// run as sqlcmd.exe -S conn -Q "msSqlDbIo" (MsSqlDbIo.GetDbIoValues), read by Parser.ParseMsSqlDbIo.
        /// Columns: database_name, num_of_reads, num_of_writes, num_of_bytes_read, num_of_bytes_written.
        /// Needs VIEW SERVER STATE.
        /// </summary>
        public const string msSqlDbIo =
            "SELECT DB_NAME(vfs.database_id) AS database_name, " +
            "SUM(vfs.num_of_reads) AS num_of_reads, " +
            "SUM(vfs.num_of_writes) AS num_of_writes, " +
            "SUM(vfs.num_of_bytes_read) AS num_of_bytes_read, " +
            "SUM(vfs.num_of_bytes_written) AS num_of_bytes_written " +
            "FROM sys.dm_io_virtual_file_stats(NULL, NULL) AS vfs " +
            "WHERE DB_NAME(vfs.database_id) IS NOT NULL " +
            "GROUP BY vfs.database_id ORDER BY vfs.database_id";

        /// <summary>
        /// The edition-specific features that each online database uses (sys.dm_db_persisted_sku_features, read in
        /// each database through [db].sys.sp_executesql): run on Enterprise instances of version 13 and later as
        /// sqlcmd.exe -S conn -Q "getMsSqlFeatures" (MsSql.GetSqlInfoFromSqlScript), read by Parser.ParseMsSqlFeatures.
        /// One result set, columns dbName, featureName (no row when no database uses such a feature).
        /// </summary>
        public const string getMsSqlFeatures =
            "SET NOCOUNT ON; " +
            "CREATE TABLE #features (dbName nvarchar(128), featureName nvarchar(128)); " +
            "DECLARE @sql nvarchar(max) = N''; " +
            "SELECT @sql = @sql + N'EXEC ' + QUOTENAME(name) + N'.sys.sp_executesql " +
            "N''INSERT INTO #features SELECT DB_NAME(), feature_name FROM sys.dm_db_persisted_sku_features''; ' " +
            "FROM sys.databases WHERE state = 0 AND HAS_DBACCESS(name) = 1; " +
            "EXEC sys.sp_executesql @sql; " +
            "SET NOCOUNT OFF; " +
            "SELECT dbName, featureName FROM #features ORDER BY dbName, featureName;";

        /// <summary>
        /// Installs the SqlServer PowerShell module for all users (with the NuGet provider it needs) unless it is
        /// there, and loads it. Run as powershell.exe -Command "installPsModule", or with a proxy as
        /// -Command "&amp; {installPsModule} 'proxy:port' ['user']", the user's password in the environment variable
        /// PROXY_PASSWORD (MsSql.InstallPsModule).
        /// Prints "Installation was successful." when the module loads; otherwise the reason on standard error, exit code 1.
        /// </summary>
        public const string installPsModule =
            "$ErrorActionPreference = 'Stop'; $ProgressPreference = 'SilentlyContinue'; " +
            "try { " +
                "[Net.ServicePointManager]::SecurityProtocol = [Net.ServicePointManager]::SecurityProtocol -bor [Net.SecurityProtocolType]::Tls12; " +
                "$p = @{}; " +
                "if ($args.Count -ge 1 -and $args[0]) { " +
                    "$proxy = [string]$args[0]; if ($proxy -notmatch '^[a-zA-Z]+://') { $proxy = 'http://' + $proxy }; $p['Proxy'] = $proxy; " +
                    "if ($args.Count -ge 2) { $p['ProxyCredential'] = New-Object System.Management.Automation.PSCredential([string]$args[1], (ConvertTo-SecureString ([string]$env:PROXY_PASSWORD) -AsPlainText -Force)) } " +
                "}; " +
                "if (-not (Get-Module -ListAvailable -Name SqlServer)) { " +
                    "if (-not (Get-PackageProvider -ListAvailable -Name NuGet -ErrorAction SilentlyContinue | Where-Object { $_.Version -ge [version]'2.8.5.201' })) { " +
                        "Install-PackageProvider -Name NuGet -MinimumVersion 2.8.5.201 -Scope AllUsers -Force @p | Out-Null " +
                    "}; " +
                    "Install-Module -Name SqlServer -Repository PSGallery -Scope AllUsers -AllowClobber -Force @p " +
                "}; " +
                "Import-Module SqlServer -DisableNameChecking; " +
                "'SqlServer module ' + [string](Get-Module -Name SqlServer | Select-Object -First 1).Version + ' is loaded.'; " +
                "'Installation was successful.' " +
            "} catch { [Console]::Error.WriteLine('Failed to install the SqlServer module. ' + $_.Exception.Message); exit 1 }";

        /// <summary>
        /// Reads each SQL Server instance named in its arguments through SMO (SqlServer module): run as
        /// powershell.exe -Command "&amp; {sqlInfoFromPsModule} host,host\INST2,..." (MsSql.GetSqlInfoFromPsModule),
        /// read by Parser.ParseMsSqlInfoFromPsModule. Prints one line, a JSON array with an object per instance it
        /// reached: instanceName (the part of the argument after the backslash, MSSQLSERVER without one: the name the
        /// caller matches), serverInstance, version, edition, productLevel, collation, isClustered, isHadrEnabled,
        /// processors, physicalMemoryMB, maxServerMemoryMB, databases [{name, sizeMB, status, recoveryModel,
        /// compatibilityLevel, owner}]. An instance it cannot read is named on standard error; none read: exit code 1.
        /// </summary>
        public const string sqlInfoFromPsModule =
            "$ErrorActionPreference = 'Stop'; $ProgressPreference = 'SilentlyContinue'; " +
            "Import-Module SqlServer -DisableNameChecking; " +
            "$result = New-Object System.Collections.ArrayList; " +
            "foreach ($conn in @($args | ForEach-Object { $_ })) { " +
                "$conn = [string]$conn; $parts = $conn.Split([char]92); " +
                "if ($parts.Count -gt 1) { $name = $parts[$parts.Count - 1] } else { $name = 'MSSQLSERVER' }; " +
                "try { " +
                    "$s = New-Object Microsoft.SqlServer.Management.Smo.Server $conn; " +
                    "if ($s.ConnectionContext.PSObject.Properties['TrustServerCertificate']) { $s.ConnectionContext.TrustServerCertificate = $true }; " +
                    "$s.ConnectionContext.Connect(); " +
                    "$dbs = New-Object System.Collections.ArrayList; " +
                    "foreach ($d in $s.Databases) { " +
                        "try { [void]$dbs.Add([ordered]@{ name = $d.Name; sizeMB = [math]::Round($d.Size, 2); status = [string]$d.Status; recoveryModel = [string]$d.RecoveryModel; compatibilityLevel = [string]$d.CompatibilityLevel; owner = [string]$d.Owner }) } " +
                        "catch { [void]$dbs.Add([ordered]@{ name = $d.Name; error = $_.Exception.GetBaseException().Message }) } " +
                    "}; " +
                    "[void]$result.Add([ordered]@{ instanceName = $name; serverInstance = $conn; version = [string]$s.VersionString; edition = [string]$s.Edition; " +
                        "productLevel = [string]$s.ProductLevel; collation = [string]$s.Collation; isClustered = [bool]$s.IsClustered; isHadrEnabled = [bool]$s.IsHadrEnabled; " +
                        "processors = [int]$s.Processors; physicalMemoryMB = [int]$s.PhysicalMemory; maxServerMemoryMB = [int]$s.Configuration.MaxServerMemory.RunValue; databases = @($dbs) }); " +
                    "$s.ConnectionContext.Disconnect() " +
                "} catch { [Console]::Error.WriteLine('Failed to get SQL info. Server instance = ' + $conn + '. ' + $_.Exception.GetBaseException().Message) } " +
            "}; " +
            "if ($result.Count -eq 0) { exit 1 }; " +
            "ConvertTo-Json -InputObject @($result) -Depth 5 -Compress";
    }
}
