# msi-kaldir.ps1 - bir ALTELOR kurulumunu (surum cizgisi ya da legacy) yonetici olarak kaldirir.
# PurgeService.RunTargetsElevatedAsync hedef basina bir kez cagirir. Cikis: 0 bitti, 10 bir hatada
# durdu (PurgeState.PausedExitCode), 90-93 parametre hatasi, 1 beklenmeyen hata.
# -Out icindeki dosyalari LanvoLix.Core okur: kaldirma-ilerleme.txt (PurgeLog.ParseTick),
# kaldirma-durum.txt (PurgeState.Parse), kaldirma.log (PurgeLog.ParseResult). Sonuc satirlari
# (PROJE:, DB_SILINDI:, DB_KALDI:, UYARI:, HATA:) olustukca durum dosyasina da yazilir; PurgeState
# onlari atlar, surdurmede kaldirma.log bunlardan yeniden kurulur.
# Windows PowerShell 5.1; dosya ASCII kalmali (BOM'suz dosyayi 5.1 ANSI okur).

param(
    [string]$Root, [string]$Line, [string]$Mode, [string]$Scope, [string]$Projects, [string]$Out,
    [string]$UserSid, [string]$ProductCode, [string]$BundleUpgrade, [string]$KeepBundle,
    [switch]$Resume, [switch]$SkipFailed
)

$ErrorActionPreference = 'Stop'
$utf8 = New-Object System.Text.UTF8Encoding $false
$slugRx = '^[a-z][a-z0-9_]{0,62}$'                        # RemovalModes.ParseProjects

# ---------------------------------------------------------------- yardimcilar

function Kod([int]$n) { 'ALTELOR-UNI-' + $n.ToString('000') }

# Ayrinti tek satir olmali.
function Tek([string]$s) {
    $s = ("$s" -replace '\s+', ' ').Trim()
    if ($s.Length -gt 400) { $s = $s.Substring(0, 400) }
    $s
}

function Satir([string]$dosya, [string]$s) { [IO.File]::AppendAllText($dosya, $s + "`r`n", $utf8) }
function Ilerleme([string]$s) { Satir $ilerlemeDosya $s }
function Durum([string]$s) { Satir $durumDosya $s }

# Sonuc satiri: bellekte tutulur ve durum dosyasina yazilir (ayni satir bir kez).
function Gunluk([string]$s) {
    if ($gunluk.Contains($s)) { return }
    $gunluk.Add($s)
    Durum $s
}
function Uyari([string]$s) { Gunluk ('UYARI: ' + (Tek $s)) }

# kaldirma.log'u bastan yazar. HATA satirlarindan yalniz atlananlar (ATLA) ve duraklatan ($simdiki)
# girer: yeniden denenip gecen hata sonuca girmez.
function SonucYaz([string]$durum, [string]$simdiki, [string[]]$ek) {
    $son = New-Object System.Collections.Generic.List[string]
    $son.Add("SONUC: $durum")
    if ($Scope -eq 'backup') {
        [long]$boyut = 0   # PROJE satirlarindaki zip'ler + config kopyasi
        foreach ($s in $gunluk) {
            if ($s -match '^PROJE: \S+ (.+)$' -and (Test-Path -LiteralPath $Matches[1])) { $boyut += (Get-Item -LiteralPath $Matches[1]).Length }
        }
        $cfg = Join-Path $Out 'config'
        if (Test-Path -LiteralPath $cfg) {
            Get-ChildItem -LiteralPath $cfg -Recurse -File | ForEach-Object { $boyut += $_.Length }
        }
        $son.Add("YEDEK: $Out")
        $son.Add("YEDEK_BOYUT: $boyut")
    }
    $hatalar = [ordered]@{}
    foreach ($s in $gunluk) {
        if ($s -match '^HATA: ALTELOR-UNI-\d{3} ([a-z]+) (\S+)') { $hatalar[$Matches[1] + ' ' + $Matches[2]] = $s }
        else { $son.Add($s) }
    }
    foreach ($a in $hatalar.Keys) {
        if ($atla.Contains($a) -or $a -eq $simdiki) { $son.Add($hatalar[$a]) }
    }
    foreach ($s in $ek) { if ($s) { $son.Add($s) } }
    [IO.File]::WriteAllLines($sonucDosya, $son.ToArray(), $utf8)
}

function Bitir([int]$kod) {
    Ilerleme "BITTI $kod"
    Durum "BITTI $kod"
    exit $kod
}

# Program henuz kaldirilmadiysa (msi TAMAM degil) ve servis basta calisiyorduysa servis yeniden
# baslatilir; durdur adimi geri alinir (GERI), surdurmede yeniden yapilir (Loc UnPauseStopHint).
function ServisiGeriBaslat {
    if (-not $servisVardi -or $tamam.Contains('msi')) { return }
    try {
        Start-Service -Name $servis
        if ($tamam.Remove('durdur')) { Durum 'GERI durdur' }
    } catch { Uyari "$servis servisi yeniden baslatilamadi: $($_.Exception.Message)" }
}

# Bir adim ya da oge hatasi: kaydedilir, beklenir (BEKLE), DURDU sonucu yazilir, cikis 10.
function Durdur([int]$n, [string]$adim, [string]$oge, [string]$ayrinti) {
    $kod = Kod $n
    Durum "BEKLE $kod $adim $oge"
    Gunluk "HATA: $kod $adim $oge | $(Tek $ayrinti)"
    ServisiGeriBaslat
    SonucYaz 'DURDU' "$adim $oge" @("DURDU: $kod $adim $oge")
    Bitir 10
}

# "Isleme devam" ile gecilmis (ATLA) hata yalniz uyaridir; atlanan oge/adim yeniden denenmedigi
# icin bu dal yalniz durdur adiminda isler.
function Hata([int]$n, [string]$adim, [string]$oge, [string]$ayrinti) {
    if ($atla.Contains("$adim $oge")) { Uyari "$adim (atlandi, $(Kod $n)): $ayrinti"; return }
    Durdur $n $adim $oge $ayrinti
}

# Yerel program; stderr ciktiya katilir ('Stop' ile 5.1'de stderr satiri hata firlatirdi).
function Calistir([string]$exe, [string[]]$argv) {
    $ErrorActionPreference = 'Continue'
    $global:LASTEXITCODE = -1   # program hic baslamazsa eski kod basari sanilmasin
    $cikti = @(& $exe @argv 2>&1 | ForEach-Object { "$_" })
    @{ Kod = $global:LASTEXITCODE; Cikti = $cikti }
}

# Kurulumun altelor-manager.exe'si (StopAltelorAsync gibi target\release altinda).
function Yonetici {
    foreach ($d in @((Join-Path $Root 'target\release'), $Root)) {
        if (-not (Test-Path -LiteralPath $d)) { continue }
        $m = Get-ChildItem -LiteralPath $d -Filter '*-manager.exe' -File | Select-Object -First 1
        if ($m) { return $m.FullName }
    }
    $null
}

# ---------------------------------------------------------------- PostgreSQL (psql.exe ile)

# Baglanti: config\manager.toml config_db_url (yuzde kodlari cozulur) + config\secrets.toml
# pg_password (PurgeService.Credentials / PgUrl ile ayni kural).
function PgBilgi {
    $cfg = Join-Path $Root 'config\manager.toml'
    if (-not (Test-Path -LiteralPath $cfg)) { return $null }
    $m = [regex]::Match([IO.File]::ReadAllText($cfg), '(?m)^\s*config_db_url\s*=\s*"([^"]+)"')
    if (-not $m.Success) { return $null }
    $u = [regex]::Match($m.Groups[1].Value.Trim(),
        '^postgres(?:ql)?://(?<u>[^:/@]+)(?::(?<p>[^@]*))?@(?<h>[^:/]+)(?::(?<port>\d+))?')
    if (-not $u.Success) { return $null }
    $port = 5432
    if ($u.Groups['port'].Success) { $port = [int]$u.Groups['port'].Value }
    $b = @{ Kullanici = [Uri]::UnescapeDataString($u.Groups['u'].Value)
            Parola = [Uri]::UnescapeDataString($u.Groups['p'].Value)
            Sunucu = $u.Groups['h'].Value; Port = $port }
    $sec = Join-Path $Root 'config\secrets.toml'
    try {
        if (Test-Path -LiteralPath $sec) {
            $t = [IO.File]::ReadAllText($sec)
            $m = [regex]::Match($t, '(?m)^\s*pg_password\s*=\s*"((?:[^"\\]|\\.)*)"')
            if ($m.Success) {
                $b.Parola = [regex]::Replace($m.Groups[1].Value, '\\(u[0-9A-Fa-f]{4}|["\\nrtbf])', {
                    param($x)
                    switch -CaseSensitive ($x.Groups[1].Value) {
                        '"' { '"' } '\' { '\' } 'n' { "`n" } 'r' { "`r" } 't' { "`t" } 'b' { "`b" } 'f' { "`f" }
                        default { [string][char][Convert]::ToInt32($_.Substring(1), 16) }
                    }
                })
            } else {
                $m = [regex]::Match($t, "(?m)^\s*pg_password\s*=\s*'([^']*)'")
                if ($m.Success) { $b.Parola = $m.Groups[1].Value }
            }
        }
    } catch { }   # okunamazsa parolasiz (PurgeService.Credentials gibi)
    $b
}

# psql.exe: PostgreSQL kurulum kaydindan, yoksa Program Files\PostgreSQL\<en yeni surum>\bin.
function PsqlBul {
    $yollar = @()
    $kay = 'HKLM:\SOFTWARE\PostgreSQL\Installations'
    if (Test-Path $kay) {
        foreach ($k in Get-ChildItem $kay) {
            $d = (Get-ItemProperty -LiteralPath $k.PSPath).'Base Directory'
            if ($d) { $yollar += Join-Path $d 'bin\psql.exe' }
        }
    }
    $pf = Join-Path $env:ProgramFiles 'PostgreSQL'
    if (Test-Path -LiteralPath $pf) {
        $yollar += Get-ChildItem -LiteralPath $pf -Directory |
            Sort-Object { [int]('0' + ($_.Name -replace '\D.*$', '')) } -Descending |
            ForEach-Object { Join-Path $_.FullName 'bin\psql.exe' }
    }
    foreach ($y in $yollar) { if (Test-Path -LiteralPath $y) { return $y } }
    $null
}

function DbHazirla {
    if (-not $script:pg) {
        $script:pg = PgBilgi
        if (-not $script:pg) { throw 'config\manager.toml okunamadi (config_db_url)' }
    }
    if (-not $script:psql) {
        $script:psql = PsqlBul
        if (-not $script:psql) { throw 'psql.exe bulunamadi (PostgreSQL bin klasoru)' }
    }
}

# Sorgunun bos olmayan satirlari (-A -t: ham, basliksiz; -w: parola sormaz).
function Sql([string]$db, [string]$sorgu) {
    DbHazirla
    $env:PGPASSWORD = $pg.Parola
    $env:PGCONNECT_TIMEOUT = '10'
    $r = Calistir $psql @('-X', '-A', '-t', '-q', '-w', '-v', 'ON_ERROR_STOP=1', '-h', $pg.Sunucu,
        '-p', "$($pg.Port)", '-U', $pg.Kullanici, '-d', $db, '-c', $sorgu)
    if ($r.Kod -ne 0) { throw (($r.Cikti | Select-Object -Last 3) -join ' ') }
    @($r.Cikti | ForEach-Object { $_.Trim() } | Where-Object { $_ -ne '' })
}

function DbListesi { @(Sql 'postgres' "SELECT datname FROM pg_database WHERE datname LIKE 'scada%' ORDER BY datname") }

# Bu cizginin kayit veritabanindaki projeler (PurgeService.PreviewAsync gibi, 'importing' haric).
function KayitProjeleri {
    if (@(DbListesi) -cnotcontains $kayitDb) { return @() }
    if (@(Sql $kayitDb "SELECT to_regclass('public.t_projects') IS NOT NULL")[0] -ne 't') { return @() }
    @(Sql $kayitDb "SELECT slug FROM t_projects WHERE status <> 'importing' ORDER BY slug")
}

# PurgeRules.Classify: 0 proje, 1 tarihce, 2 kayit defteri; bu cizginin DB'si degilse $null.
function Tur([string]$ad) {
    if ($ad.Length -gt 63 -or -not $ad.StartsWith($onek, [StringComparison]::Ordinal)) { return $null }
    $kuyruk = $ad.Substring($onek.Length)
    if ($kuyruk -cnotmatch '^(registry|proj_[a-z0-9_]+|hist_[a-z0-9_]+)$') { return $null }
    if ($kuyruk -ceq 'registry') { 2 } elseif ($kuyruk.StartsWith('proj_')) { 0 } else { 1 }
}

# ---------------------------------------------------------------- adimlar (RemovalModes.Steps)

# durdur: servis (ProductLine.ServiceFor), altelor-manager stop, sonra Root altindan calisan surecler.
function Adim_durdur {
    Ilerleme "ADIM durdur $servis servisi ve ALTELOR surecleri durduruluyor"
    $svc = Get-Service -Name $servis -ErrorAction SilentlyContinue
    if ($svc -and $svc.Status -eq 'Running') { $script:servisVardi = $true }
    Durum ('SERVIS ' + [int]$servisVardi)
    if ($svc -and $svc.Status -ne 'Stopped') {
        try {
            try { $svc.Stop() } catch { }   # zaten duruyorsa
            $svc.WaitForStatus('Stopped', [TimeSpan]::FromSeconds(60))
        } catch { Hata 10 'durdur' '-' "$servis servisi 60 sn icinde durmadi" }
    }
    $kalan = @(Surecler)
    if ($kalan.Count -gt 0) { Hata 11 'durdur' '-' ('kapanmayan surecler: ' + ($kalan -join ', ')) }
}

# altelor-manager stop (20 sn), sonra yolu Root altindaki surecler; kapanmayanlarin adlari doner.
function Surecler {
    $ErrorActionPreference = 'SilentlyContinue'   # korunan sureclerin Path'i okunamaz
    $m = Yonetici
    if ($m) {
        $p = Start-Process -FilePath $m -ArgumentList 'stop' -WorkingDirectory $Root -WindowStyle Hidden -PassThru
        if ($p) { [void]$p.WaitForExit(20000) }
    }
    $kok = $Root.TrimEnd('\') + '\'
    $kalan = @()
    for ($i = 0; $i -lt 10; $i++) {
        $kalan = @(Get-Process | Where-Object { $_.Path -and $_.Path.StartsWith($kok, [StringComparison]::OrdinalIgnoreCase) })
        if ($kalan.Count -eq 0) { break }
        $kalan | Stop-Process -Force
        Start-Sleep -Seconds 1
    }
    @($kalan | ForEach-Object { $_.ProcessName } | Sort-Object -Unique)
}

# yedek (yalniz backup kapsami): secilen her proje kurulumun kendi altelor-manager.exe'siyle
# -Out\<slug>.zip'e yedeklenir, zip'te manifest.json aranir (BackupManifest); sonra config kopyalanir.
function Adim_yedek {
    Ilerleme 'ADIM yedek projeler okunuyor'
    $m = Yonetici
    if (-not $m) { Hata 24 'yedek' '-' "altelor-manager.exe bulunamadi: $Root"; return }
    try { $tum = @(KayitProjeleri) } catch { Hata 20 'yedek' '-' $_.Exception.Message; return }
    if ($null -eq $secili) {
        $liste = @($tum | Where-Object { $_ -cmatch $slugRx })
        foreach ($x in $tum) { if ($x -cnotmatch $slugRx) { Uyari "proje adi kurala uymuyor, yedeklenmedi: $x" } }
    } else { $liste = @($secili) }
    $n = $liste.Count + 1
    $i = 0
    foreach ($slug in $liste) {
        $i++
        if ($ogeler.Contains("yedek $slug") -or $atla.Contains("yedek $slug")) { continue }
        Ilerleme "ADIM yedek $i/$n $slug"
        if ($tum -cnotcontains $slug) { Hata 27 'yedek' $slug "proje $slug bu kurulumun kayit defterinde yok"; continue }
        $zip = Join-Path $Out "$slug.zip"
        if (Test-Path -LiteralPath $zip) { Remove-Item -LiteralPath $zip -Force }
        # altelor-manager'in komut satiri burada belgelenmiyor: en yalin bicim kullanilir,
        # "altelor-manager backup <slug> <zip>", calisma klasoru kurulum klasoru.
        Push-Location -LiteralPath $Root
        try { $r = Calistir $m @('backup', $slug, $zip) } finally { Pop-Location }
        if ($r.Kod -ne 0) {
            Hata 21 'yedek' $slug ("altelor-manager backup cikis kodu $($r.Kod): " + (($r.Cikti | Select-Object -Last 2) -join ' '))
            continue
        }
        $tamZip = $false
        try {
            Add-Type -AssemblyName System.IO.Compression.FileSystem
            $z = [IO.Compression.ZipFile]::OpenRead($zip)
            try { $tamZip = $null -ne $z.GetEntry('manifest.json') } finally { $z.Dispose() }
        } catch { }
        if (-not $tamZip) { Hata 22 'yedek' $slug "$zip okunamadi ya da icinde manifest.json yok"; continue }
        Gunluk "PROJE: $slug $zip"
        Durum "OGE yedek $slug"; [void]$ogeler.Add("yedek $slug")
    }
    if ($ogeler.Contains('yedek config') -or $atla.Contains('yedek config')) { return }
    Ilerleme "ADIM yedek $n/$n config"
    $cfg = Join-Path $Root 'config'
    if (Test-Path -LiteralPath $cfg) {
        try {
            $hedef = Join-Path $Out 'config'
            New-Item -ItemType Directory -Path $hedef -Force | Out-Null
            Copy-Item -Path (Join-Path $cfg '*') -Destination $hedef -Recurse -Force
        } catch { Hata 26 'yedek' 'config' $_.Exception.Message; return }
    }
    Durum 'OGE yedek config'; [void]$ogeler.Add('yedek config')
}

# msi: urunu sessiz kaldirir; 0, 1605 (kurulu degil) ve 3010 (yeniden baslatma gerekli) basarili.
function Adim_msi {
    Ilerleme "ADIM msi $ProductCode kaldiriliyor (msiexec)"
    if ($ProductCode -notmatch '^\{[0-9A-Fa-f]{8}(-[0-9A-Fa-f]{4}){3}-[0-9A-Fa-f]{12}\}$') {
        Hata 30 'msi' '-' "gecersiz urun kodu: $ProductCode"; return
    }
    $log = Join-Path $Out 'msi-kaldirma.log'
    $p = Start-Process -FilePath (Join-Path $env:SystemRoot 'System32\msiexec.exe') -Wait -PassThru `
        -ArgumentList "/x $ProductCode /qn /norestart /l*v `"$log`""
    $k = $p.ExitCode
    if ($k -eq 3010) { Uyari 'msiexec 3010: kaldirmanin tamamlanmasi icin bilgisayar yeniden baslatilmali' }
    elseif ($k -ne 0 -and $k -ne 1605) { Hata 31 'msi' '-' "msiexec cikis kodu $k (gunluk: $log)" }
}

# db: bu cizginin DB'leri (PurgeRules.DbPrefix/Classify), baska cizginin kayit defterinin andiklari
# korunur (PurgeService.PreviewAsync); backup kapsaminda da tam temizlikteki gibi hepsi (Loc UnScopeBackupHint).
# Sira PurgeRules.SelectDroppable gibi. Bagli oturumu olan DB zorla silinmez (Loc UnDropDbHint): 41.
function Adim_db {
    Ilerleme 'ADIM db veritabanlari denetleniyor'
    try {
        $tum = @(DbListesi)
        $koru = New-Object 'System.Collections.Generic.HashSet[string]'
        foreach ($r in $tum) {
            if ($r -cnotmatch '^scada_(v[0-9]+[a-z0-9]{0,15}_)?registry$' -or $r -ceq $kayitDb) { continue }
            $v = @(Sql $r ("SELECT to_regclass('public.t_projects') IS NOT NULL, " +
                "to_regclass('public.project') IS NOT NULL, " +
                "EXISTS (SELECT 1 FROM information_schema.columns WHERE table_name = 't_projects' " +
                "AND column_name = 'hist_db_name'), to_regclass('public.t_project_hist_chain') IS NOT NULL"))[0] -split '\|'
            $q = @()
            if ($v[0] -eq 't') { $q += 'SELECT db_name FROM t_projects WHERE db_name IS NOT NULL' }
            if ($v[1] -eq 't') { $q += 'SELECT db_name FROM project WHERE db_name IS NOT NULL' }
            if ($v[2] -eq 't') { $q += 'SELECT hist_db_name FROM t_projects WHERE hist_db_name IS NOT NULL' }
            if ($v[3] -eq 't') { $q += 'SELECT db_name FROM t_project_hist_chain WHERE db_name IS NOT NULL' }
            if ($q.Count -gt 0) { foreach ($x in @(Sql $r ($q -join ' UNION '))) { [void]$koru.Add($x) } }
        }
    } catch { Hata 40 'db' '-' $_.Exception.Message; return }

    $aday = @($tum | Where-Object {
        $t = Tur $_
        $null -ne $t -and -not $koru.Contains($_) })
    $sec = New-Object System.Collections.Generic.List[string]
    foreach ($tip in 0, 1, 2) {
        [string[]]$g = @($aday | Where-Object { (Tur $_) -eq $tip })
        [Array]::Sort($g, [StringComparer]::Ordinal)
        $sec.AddRange($g)
    }
    foreach ($d in $tum) { if ($null -ne (Tur $d) -and -not $sec.Contains($d)) { Gunluk "DB_KALDI: $d" } }
    $n = $sec.Count
    $i = 0
    foreach ($d in $sec) {
        $i++
        if ($ogeler.Contains("db $d")) { continue }
        if ($atla.Contains("db $d")) { Gunluk "DB_KALDI: $d"; continue }
        Ilerleme "ADIM db $i/$n $d"
        try { $oturum = [int](@(Sql 'postgres' "SELECT count(*) FROM pg_stat_activity WHERE datname = '$d'")[0]) }
        catch { Hata 42 'db' $d $_.Exception.Message; continue }
        if ($oturum -gt 0) { Hata 41 'db' $d "$oturum bagli oturum var; veritabani zorla silinmez"; continue }
        try { [void](Sql 'postgres' "DROP DATABASE IF EXISTS $d") } catch { Hata 42 'db' $d $_.Exception.Message; continue }
        Gunluk "DB_SILINDI: $d"
        Durum "OGE db $d"; [void]$ogeler.Add("db $d")
    }
}

# kayit: paketin (Burn bundle) Uninstall kaydi ve cizginin HKLM\SOFTWARE\TelleLix\ALTELOR kaydi.
# Calisan sihirbazin kendi paketi (-KeepBundle) silinmez: onu Burn kendisi kaldirir.
function Adim_kayit {
    Ilerleme 'ADIM kayit paket kaydi siliniyor'
    try {
        $b = "$BundleUpgrade".Trim().Trim('{', '}')
        $keep = "$KeepBundle".Trim().Trim('{', '}')
        if ($b) {
            $yerler = @('HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall',
                        'HKLM:\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall')
            if ($UserSid -match '^S-1-[0-9-]+$') {
                $yerler += "Registry::HKEY_USERS\$UserSid\Software\Microsoft\Windows\CurrentVersion\Uninstall"
            }
            foreach ($y in $yerler) {
                if (-not (Test-Path -LiteralPath $y)) { continue }
                foreach ($k in @(Get-ChildItem -LiteralPath $y)) {
                    $kodlar = @($k.GetValue('BundleUpgradeCode') | Where-Object { "$_".Trim().Trim('{', '}') -eq $b })
                    if ($kodlar.Count -eq 0) { continue }
                    if ($keep -and $k.PSChildName.Trim('{', '}') -eq $keep) { continue }
                    Remove-Item -LiteralPath $k.PSPath -Recurse -Force
                }
            }
        }
        $kok = 'HKLM:\SOFTWARE\TelleLix\ALTELOR'
        if ($Line -eq 'legacy') {
            # Eski tek-hat kurulumu degerlerini kok anahtarda tutar (SystemProbe.LegacyInstallDir);
            # alt anahtarlar diger cizgilerindir: yalniz degerler silinir.
            if (Test-Path -LiteralPath $kok) {
                foreach ($ad in (Get-Item -LiteralPath $kok).GetValueNames()) {
                    if ($ad) { Remove-ItemProperty -LiteralPath $kok -Name $ad }
                }
            }
        } elseif (Test-Path -LiteralPath "$kok\$Line") {
            Remove-Item -LiteralPath "$kok\$Line" -Recurse -Force
        }
    } catch { Hata 53 'kayit' '-' $_.Exception.Message }
}

# dosya: Root ALTELOR kurulumu olarak gorulurse (config\manager.toml ya da *-manager.exe) silinir.
# Once config disindakiler, en son config: yarida kalirsa isaret kalir, yeniden denemede klasor yine
# dogrulanir. Klasorler rd /s /q ile: junction'in hedefine inmez, yalniz baglantiyi kaldirir.
function Adim_dosya {
    Ilerleme "ADIM dosya $Root siliniyor"
    if (-not (Test-Path -LiteralPath $Root)) { return }
    $isaret = (Test-Path -LiteralPath (Join-Path $Root 'config\manager.toml')) -or [bool](Yonetici)
    if (-not $isaret) {
        Hata 51 'dosya' '-' "$Root ALTELOR kurulumu olarak dogrulanamadi (config\manager.toml ya da *-manager.exe yok)"
        return
    }
    $silinecek = @(Get-ChildItem -LiteralPath $Root -Force | Where-Object { $_.Name -ne 'config' }) + @(Get-Item -LiteralPath $Root -Force)
    foreach ($x in $silinecek) {
        if ($x.PSIsContainer) { [void](Calistir 'cmd.exe' @('/d', '/c', 'rd', '/s', '/q', $x.FullName)) }
        else { Remove-Item -LiteralPath $x.FullName -Force -ErrorAction SilentlyContinue }
    }
    if (Test-Path -LiteralPath $Root) {
        $kalan = @(Get-ChildItem -LiteralPath $Root -Recurse -Force -ErrorAction SilentlyContinue).Count
        Hata 50 'dosya' '-' "$Root tam silinemedi: $kalan oge kaldi (kullanimdaki dosyalar?)"
    }
}

# ---------------------------------------------------------------- baslangic

# Beklenmeyen hata (adimlarin disinda): HATA sonucu, BITTI 1, cikis 1.
trap {
    $m = Tek $_.Exception.Message
    try { SonucYaz 'HATA' '' @("HATA: beklenmeyen hata: $m") } catch { }
    try { Ilerleme 'BITTI 1'; Durum 'BITTI 1' } catch { }
    exit 1
}

# -Out (yedek / gunluk klasoru) hazirlanamazsa hicbir dosya yazilamaz: 91.
try {
    if (-not $Out) { throw 'Out bos' }
    New-Item -ItemType Directory -Path $Out -Force | Out-Null
} catch { exit 91 }
$ilerlemeDosya = Join-Path $Out 'kaldirma-ilerleme.txt'
$durumDosya = Join-Path $Out 'kaldirma-durum.txt'
$sonucDosya = Join-Path $Out 'kaldirma.log'

$tamam = New-Object System.Collections.Generic.List[string]          # TAMAM adimlar
$ogeler = New-Object 'System.Collections.Generic.HashSet[string]'    # "adim oge" (OGE)
$atla = New-Object 'System.Collections.Generic.HashSet[string]'      # "adim oge|-" (ATLA)
$gunluk = New-Object System.Collections.Generic.List[string]         # sonuc satirlari
$bekle = $null; $kapsam = $null; $servisVardi = $false; $surdurSayi = 0

# Surdurme: durum dosyasi PurgeState.Parse ile ayni kuralla okunur. Durum dosyasi yoksa
# (toplu kaldirmada daha baslamamis hedef) bastan baslanir.
$durumSatir = @()
$durumHatasi = $null
if ($Resume -and (Test-Path -LiteralPath $durumDosya)) {
    try { $durumSatir = @([IO.File]::ReadAllLines($durumDosya)) } catch { $durumHatasi = $_.Exception.Message }
}
$surdur = $durumSatir.Count -gt 0
if (-not $surdur -and -not $durumHatasi) {
    foreach ($f in $ilerlemeDosya, $durumDosya, $sonucDosya) { [IO.File]::WriteAllText($f, '', $utf8) }
}
foreach ($s in $durumSatir) {
    $t = $s.Trim()
    if ($t -match '^(PROJE|DB_SILINDI|DB_KALDI|UYARI|HATA):') { if (-not $gunluk.Contains($t)) { $gunluk.Add($t) }; continue }
    $p = @($t -split ' +')
    if ($p.Count -lt 2) { continue }
    if ($p[0] -ceq 'KAPSAM') { $kapsam = $p[1] }
    elseif ($p[0] -ceq 'SERVIS') { $servisVardi = $p[1] -eq '1' }
    elseif ($p[0] -ceq 'TAMAM') { if (-not $tamam.Contains($p[1])) { $tamam.Add($p[1]) } }
    elseif ($p[0] -ceq 'GERI') { [void]$tamam.Remove($p[1]) }
    elseif ($p[0] -ceq 'OGE' -and $p.Count -ge 3) { [void]$ogeler.Add($p[1] + ' ' + $p[2]) }
    elseif ($p[0] -ceq 'ATLA' -and $p.Count -ge 4) {
        [void]$atla.Add($p[1] + ' ' + $p[2])
        if ($bekle -and $bekle.Anahtar -eq ($p[1] + ' ' + $p[2])) { $bekle = $null }
    }
    elseif ($p[0] -ceq 'BEKLE' -and $p.Count -ge 4) { $bekle = @{ Kod = $p[1]; Anahtar = $p[2] + ' ' + $p[3] } }
    elseif ($p[0] -ceq 'SURDUR') { $bekle = $null; $surdurSayi++ }
}

# Proje listesi: RemovalModes.ParseProjects ('' ya da '*' = tumu, ',' ya da ';' ile ayrilmis adlar).
$secili = $null
$projeHatasi = $null
$ps = "$Projects".Trim()
if ($ps -and $ps -ne '*') {
    $secili = New-Object System.Collections.Generic.List[string]
    foreach ($x in ($ps -split '[,;]')) {
        $x = $x.Trim()
        if (-not $x) { continue }
        if ($x -cnotmatch $slugRx) { $projeHatasi = "gecersiz proje adi: $x"; break }
        if (-not $secili.Contains($x)) { $secili.Add($x) }
    }
    if ($secili.Count -eq 0) { $secili = $null }
}

# Parametreler: 90 gecersiz, 92 surdurme durumu uyumsuz, 93 proje listesi.
$hataNo = 0; $hataMetin = ''
if ($durumHatasi) { $hataNo = 92; $hataMetin = "durum dosyasi okunamadi: $durumHatasi" }
elseif (-not ($Line -ceq 'legacy' -or $Line -cmatch '^v[0-9]+[a-z0-9]{0,15}$')) { $hataNo = 90; $hataMetin = "gecersiz cizgi: $Line" }
elseif ($Mode -cne 'Full') { $hataNo = 90; $hataMetin = "gecersiz Mode: $Mode (Full)" }
elseif ($Scope -cnotin 'program', 'full', 'backup') { $hataNo = 90; $hataMetin = "gecersiz Scope: $Scope (program | full | backup)" }
elseif (-not $Root -or (-not $surdur -and -not (Test-Path -LiteralPath $Root -PathType Container))) {
    $hataNo = 90; $hataMetin = "kurulum klasoru yok: $Root"
}
elseif (([IO.Path]::GetFullPath($Out).TrimEnd('\') + '\').StartsWith(
        [IO.Path]::GetFullPath($Root).TrimEnd('\') + '\', [StringComparison]::OrdinalIgnoreCase)) {
    $hataNo = 90; $hataMetin = "Out kurulum klasorunun icinde olamaz: $Out"
}
elseif ($projeHatasi) { $hataNo = 93; $hataMetin = $projeHatasi }
elseif ($surdur -and $kapsam -cne $Scope) { $hataNo = 92; $hataMetin = "durum dosyasindaki kapsam ($kapsam) -Scope $Scope ile uyusmuyor" }
if ($hataNo) {
    SonucYaz 'HATA' '' @("HATA: $(Kod $hataNo) parametre - | $(Tek $hataMetin)")
    Bitir $hataNo
}

$Root = $Root.TrimEnd('\')
$servis = if ($Line -eq 'legacy') { 'ALTELOR' } else { "altelor-$Line" }     # ProductLine.ServiceFor
$onek = if ($Line -eq 'legacy') { 'scada_' } else { "scada_${Line}_" }      # PurgeRules.DbPrefix
$kayitDb = $onek + 'registry'
$pg = $null; $psql = $null
if ($Scope -eq 'full') { $adimlar = @('durdur', 'msi', 'db', 'kayit', 'dosya') }
elseif ($Scope -eq 'backup') { $adimlar = @('durdur', 'yedek', 'msi', 'db', 'kayit', 'dosya') }
else { $adimlar = @('durdur', 'msi', 'kayit') }

if (-not $surdur) { Durum "KAPSAM $Scope" }
else {
    # -SkipFailed: bekleyen oge "Isleme devam" ile atlanir; yalniz -Resume: yeniden denenir.
    if ($bekle -and $SkipFailed) {
        Durum "ATLA $($bekle.Anahtar) $($bekle.Kod)"
        [void]$atla.Add($bekle.Anahtar)
    }
    $surdurSayi++
    Durum "SURDUR $surdurSayi"
}
$bekle = $null

# ---------------------------------------------------------------- calistirma

# Adimin kendi yakalamadigi hata o adimin genel numarasiyla durdurur.
$genel = @{ durdur = 11; yedek = 21; msi = 31; db = 40; kayit = 53; dosya = 50 }
foreach ($adim in $adimlar) {
    if ($tamam.Contains($adim)) { continue }
    # Atlanan adim yapilmaz; durdur ise yine denenir (hatasi artik yalniz uyari): durakta
    # yeniden baslatilan servis kaldirma surerken calisir kalmasin.
    if ($adim -ne 'durdur' -and $atla.Contains("$adim -")) { continue }
    try { & "Adim_$adim" } catch { Hata $genel[$adim] $adim '-' $_.Exception.Message }
    Durum "TAMAM $adim"
    $tamam.Add($adim)
}

$uyariVar = @($gunluk | Where-Object { $_ -like 'UYARI:*' }).Count -gt 0
SonucYaz $(if ($uyariVar -or $atla.Count -gt 0) { 'UYARI' } else { 'OK' }) '' @()
Bitir 0
