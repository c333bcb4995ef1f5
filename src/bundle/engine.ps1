# Stargate Expedition engine: installs the pack, prepares the official launcher and the CurseForge / Modrinth profiles.
param([string]$Action, [string]$DataRoot, [string]$ProfilePath)
$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
[Console]::OutputEncoding = New-Object System.Text.UTF8Encoding($false)
[Net.ServicePointManager]::SecurityProtocol = [Net.SecurityProtocolType]::Tls12
Add-Type -AssemblyName System.IO.Compression, System.IO.Compression.FileSystem

$Minecraft = '1.20.1'
$Forge = '47.4.26'
$ForgeVersion = "$Minecraft-forge-$Forge"
$Game = Join-Path $DataRoot 'minecraft'
$Pack = Get-Content -Raw -Encoding UTF8 (Join-Path $PSScriptRoot 'pack.json') | ConvertFrom-Json
$Marker = [ordered]@{ packId = 'stargate-expedition'; version = $Pack.version; minecraft = $Minecraft; forge = $Forge }

function Say([string]$text) { [Console]::Out.WriteLine($text) }
function Fail([string]$text) { Say $text; exit 1 }
function Save-Json([string]$path, $value) {
    New-Item -ItemType Directory -Force -Path (Split-Path $path) | Out-Null
    [IO.File]::WriteAllText($path, ($value | ConvertTo-Json -Depth 20), (New-Object System.Text.UTF8Encoding($false)))
}
function Read-Json([string]$path) { Get-Content -Raw -Encoding UTF8 $path | ConvertFrom-Json }
function Hash([string]$path) { (Get-FileHash -Algorithm SHA256 -LiteralPath $path).Hash.ToLowerInvariant() }
function Stamp { Get-Date -Format 'yyyy-MM-dd_HH-mm-ss' }
function Under([string]$root) { foreach ($part in $args) { $root = Join-Path $root $part }; $root }

# The pack's jars from the bundle, each checked against pack.json.
function Bundled-Mod($mod) {
    $source = Under $PSScriptRoot 'mods' $mod.name
    if (-not (Test-Path -LiteralPath $source) -or (Hash $source) -ne $mod.sha256) { Fail "Le fichier du mod $($mod.title) ne correspond pas au pack. Réinstalle le launcher." }
    $source
}

# The pack's mods into $folder/mods; every other jar moved to a dated backup folder in $backupRoot.
function Sync-Mods([string]$folder, [string]$backupRoot) {
    $mods = Join-Path $folder 'mods'
    New-Item -ItemType Directory -Force -Path $mods | Out-Null
    $names = @{}
    foreach ($mod in @($Pack.mods)) {
        $names[$mod.name.ToLowerInvariant()] = $true
        $target = Join-Path $mods $mod.name
        if ((Test-Path -LiteralPath $target) -and (Hash $target) -eq $mod.sha256) { continue }
        Copy-Item -LiteralPath (Bundled-Mod $mod) -Destination $target -Force
    }
    $backup = Join-Path $backupRoot ('mods-sauvegarde-' + (Stamp))
    foreach ($jar in @(Get-ChildItem -LiteralPath $mods -Filter '*.jar' -File)) {
        if ($names.ContainsKey($jar.Name.ToLowerInvariant())) { continue }
        New-Item -ItemType Directory -Force -Path $backup | Out-Null
        Move-Item -LiteralPath $jar.FullName -Destination (Join-Path $backup $jar.Name) -Force
    }
    @($Pack.mods).Count
}

# Files of $source copied under $target; files already there are kept.
function Copy-Missing([string]$source, [string]$target) {
    if (-not (Test-Path -LiteralPath $source)) { return }
    $root = (Resolve-Path -LiteralPath $source).Path.TrimEnd('\', '/')
    foreach ($file in @(Get-ChildItem -LiteralPath $root -Recurse -File)) {
        $destination = Join-Path $target $file.FullName.Substring($root.Length + 1)
        if (Test-Path -LiteralPath $destination) { continue }
        New-Item -ItemType Directory -Force -Path (Split-Path $destination) | Out-Null
        Copy-Item -LiteralPath $file.FullName -Destination $destination
    }
}

# A .mrpack or CurseForge .zip: its manifest, then overrides/ with the mods and the marker.
function Export-Profile([string]$path, [string]$manifestName, $manifest) {
    New-Item -ItemType Directory -Force -Path (Split-Path $path) | Out-Null
    if (Test-Path -LiteralPath $path) { Remove-Item -LiteralPath $path -Force }
    $zip = [IO.Compression.ZipFile]::Open($path, 'Create')
    try {
        foreach ($entry in @{ $manifestName = $manifest; 'overrides/.stargate-expedition.json' = $Marker }.GetEnumerator()) {
            $writer = New-Object IO.StreamWriter($zip.CreateEntry($entry.Key).Open(), (New-Object System.Text.UTF8Encoding($false)))
            $writer.Write(($entry.Value | ConvertTo-Json -Depth 20)); $writer.Dispose()
        }
        foreach ($mod in @($Pack.mods)) {
            [IO.Compression.ZipFileExtensions]::CreateEntryFromFile($zip, (Bundled-Mod $mod), 'overrides/mods/' + $mod.name) | Out-Null
        }
    } finally { $zip.Dispose() }
    Say "Profil prêt : $path"
}
function Export-Path([string]$kind, [string]$extension) {
    Under $DataRoot 'exports' "Stargate-Expedition-$($Pack.version)-$kind$extension"
}

switch ($Action) {
    'Install' {
        New-Item -ItemType Directory -Force -Path $Game | Out-Null
        Say 'Vérification de Java 17…'
        $javaFile = Join-Path $DataRoot 'java.json'
        $java = if (Test-Path -LiteralPath $javaFile) { (Read-Json $javaFile).path } else { '' }
        if (-not $java -or -not (Test-Path -LiteralPath $java)) {
            Say 'Téléchargement de Java 17…'
            $zip = Join-Path $DataRoot 'java17.zip'
            $javaDir = Join-Path $DataRoot 'java'
            try { Invoke-WebRequest -UseBasicParsing -Uri 'https://api.adoptium.net/v3/binary/latest/17/ga/windows/x64/jre/hotspot/normal/eclipse' -OutFile $zip }
            catch { Fail "Java 17 n’a pas pu être téléchargé. Vérifie la connexion puis relance Installer / réparer." }
            if (Test-Path -LiteralPath $javaDir) { Remove-Item -LiteralPath $javaDir -Recurse -Force }
            Expand-Archive -LiteralPath $zip -DestinationPath $javaDir -Force
            Remove-Item -LiteralPath $zip -Force
            $java = (Get-ChildItem -LiteralPath $javaDir -Recurse -Filter 'javaw.exe' | Select-Object -First 1).FullName
            if (-not $java) { Fail 'Java 17 est incomplet. Relance Installer / réparer.' }
            Save-Json $javaFile @{ path = $java }
        }
        $forgeJson = Under $Game 'versions' $ForgeVersion "$ForgeVersion.json"
        if (-not (Test-Path -LiteralPath $forgeJson)) {
            Say "Installation de Forge $Forge…"
            $installer = Join-Path $DataRoot "forge-$Minecraft-$Forge-installer.jar"
            try { Invoke-WebRequest -UseBasicParsing -Uri "https://maven.minecraftforge.net/net/minecraftforge/forge/$Minecraft-$Forge/forge-$Minecraft-$Forge-installer.jar" -OutFile $installer }
            catch { Fail "Forge n’a pas pu être téléchargé. Vérifie la connexion puis relance Installer / réparer." }
            $profiles = Join-Path $Game 'launcher_profiles.json'
            if (-not (Test-Path -LiteralPath $profiles)) { Save-Json $profiles @{ profiles = @{} } }
            $console = Join-Path (Split-Path $java) 'java.exe'
            if (-not (Test-Path -LiteralPath $console)) { $console = $java }
            $run = Start-Process -FilePath $console -ArgumentList "-jar `"$installer`" --installClient `"$Game`"" -Wait -PassThru -NoNewWindow `
                -RedirectStandardOutput (Join-Path $DataRoot 'forge-installer.log') -RedirectStandardError (Join-Path $DataRoot 'forge-installer-errors.log')
            if ($run.ExitCode -ne 0 -or -not (Test-Path -LiteralPath $forgeJson)) { Fail "L’installation de Forge a échoué. Relance Installer / réparer." }
            Remove-Item -LiteralPath $installer -Force
        }
        Say 'Installation des mods du pack…'
        $count = Sync-Mods $Game $Game
        Save-Json (Join-Path $DataRoot 'installed.json') ([ordered]@{ pack = $Pack.version; minecraft = $Minecraft; forge = $Forge })
        Say "Pack $($Pack.version) installé : $count mods."
    }
    'Launch' {
        if (-not (Test-Path -LiteralPath (Join-Path $DataRoot 'installed.json'))) { Fail "Le pack n’est pas installé. Lance Installer / réparer." }
        $javaFile = Join-Path $DataRoot 'java.json'
        if (-not (Test-Path -LiteralPath $javaFile)) { Fail 'Java 17 est introuvable. Relance Installer / réparer.' }
        $java = (Read-Json $javaFile).path
        $settingsFile = Join-Path $DataRoot 'settings.json'
        $settings = if (Test-Path -LiteralPath $settingsFile) { Read-Json $settingsFile } else { New-Object PSObject }
        $launcher = [string]$settings.launcherPath
        if (-not $launcher -or -not (Test-Path -LiteralPath $launcher)) { Fail 'Le launcher officiel Minecraft est introuvable. Choisis-le avec LAUNCHER MINECRAFT.' }
        $memory = if ($settings.memoryGB) { [int]$settings.memoryGB } else { 6 }
        $official = Join-Path $env:APPDATA '.minecraft'
        Say 'Copie de Minecraft et Forge vers le launcher officiel…'
        foreach ($version in @($Minecraft, $ForgeVersion)) { Copy-Missing (Under $Game 'versions' $version) (Under $official 'versions' $version) }
        Copy-Missing (Join-Path $Game 'libraries') (Join-Path $official 'libraries')
        Say 'Mise à jour du profil Stargate Expedition…'
        $profilesFile = Join-Path $official 'launcher_profiles.json'
        $data = if (Test-Path -LiteralPath $profilesFile) { Read-Json $profilesFile } else { New-Object PSObject }
        if (-not $data.profiles) { $data | Add-Member -Force -NotePropertyName profiles -NotePropertyValue (New-Object PSObject) }
        $now = (Get-Date).ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'")
        $data.profiles | Add-Member -Force -NotePropertyName 'stargate-expedition' -NotePropertyValue ([ordered]@{
            name = 'Stargate Expedition'; type = 'custom'; icon = 'Furnace'; created = $now; lastUsed = $now
            lastVersionId = $ForgeVersion; gameDir = $Game; javaDir = $java; javaArgs = "-Xmx${memory}G -XX:+UseG1GC" })
        Save-Json $profilesFile $data
        Say 'Ouverture du launcher officiel…'
        Start-Process -FilePath $launcher
        Say 'Launcher officiel ouvert.'
    }
    { $_ -eq 'SyncCurseForge' -or $_ -eq 'SyncModrinth' } {
        if (-not $ProfilePath -or -not (Test-Path -LiteralPath $ProfilePath)) { Fail 'Le dossier du profil est introuvable.' }
        Say 'Synchronisation des mods du profil…'
        $count = Sync-Mods $ProfilePath $ProfilePath
        Save-Json (Join-Path $ProfilePath '.stargate-expedition.json') $Marker
        Say "Profil à jour : $count mods. Anciens fichiers sauvegardés dans le profil."
    }
    'ExportModrinth' {
        Say 'Préparation du profil Modrinth…'
        Export-Profile (Export-Path 'modrinth' '.mrpack') 'modrinth.index.json' ([ordered]@{
            formatVersion = 1; game = 'minecraft'; versionId = $Pack.version; name = 'Stargate Expedition'; files = @()
            dependencies = [ordered]@{ minecraft = $Minecraft; forge = $Forge } })
    }
    'ExportCurseForge' {
        Say 'Préparation du profil CurseForge…'
        Export-Profile (Export-Path 'curseforge' '.zip') 'manifest.json' ([ordered]@{
            minecraft = [ordered]@{ version = $Minecraft; modLoaders = @([ordered]@{ id = "forge-$Forge"; primary = $true }) }
            manifestType = 'minecraftModpack'; manifestVersion = 1; name = 'Stargate Expedition'; version = $Pack.version
            author = 'Stargate Expedition'; files = @(); overrides = 'overrides' })
    }
    default { Fail "Action inconnue : $Action" }
}
exit 0
