/*
 * Checks a serial key against a remote HTTP license endpoint, tied to this machine's id, and
 * caches the result for each serial and indicator pair. ValidateNow posts the key and the
 * normalized machine id, then checks in order: transport, an empty body, parsing, client version,
 * the ok flag and error code, expiration, and indicator permission. Each failure goes through
 * Fail, which stores the formatted message in the shared CacheEntry. TryRefreshIfDue reuses that
 * stored result for ten minutes after the last check. If the server cannot be reached, a recent
 * success on the same machine still counts as valid for up to one hour.
 */
namespace NinjaTrader.NinjaScript.Indicators.GarleVik
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Reflection;
    using System.Text;
    using System.Web.Script.Serialization;

    /// <summary>
    /// Servicio de licencias - Cliente v2.1.3
    ///
    /// Request:  {"key":"<serial>","mid":"<machine_id>"}
    /// Response: {"ok":true,"expiracion":1735689600000,"indicadores":{...},"version":{"last":"v2.1.3","url":"..."}}
    ///
    /// Errores:  {"ok":false,"code":"LIC-02"}
    ///
    /// Cache: 10 min entre llamadas. Gracia offline: 1 hora.
    /// Versión actualizada vía campo "version" en cada respuesta.
    /// </summary>
    internal static class LicenseService
    {
        // -------------------------
        // === CONFIGURACIÓN ===
        // -------------------------
        private const string LICENSE_API_URL = "https://licencias.example/api/validate-license";
        /// <summary>
        /// TryRefreshIfDue returns the cached outcome while less than this has passed since
        /// LastCheckUtc.
        /// </summary>
        private static readonly TimeSpan LICENSE_REFRESH_INTERVAL = TimeSpan.FromMinutes(10);
        /// <summary>
        /// The time after the last real server success during which a transport failure is still
        /// accepted as valid.
        /// </summary>
        private static readonly TimeSpan OFFLINE_GRACE_PERIOD = TimeSpan.FromHours(1);
        /// <summary>
        /// Used for both the connect/response timeout and the read/write timeout, so each stage
        /// waits up to 6 seconds.
        /// </summary>
        private const int HTTP_TIMEOUT_MS = 6000;

        // Versión local de ESTE build — debe coincidir con el .cs compilado.
        // El servidor puede anunciar una versión más nueva vía el campo "version" en la respuesta.
        private const string LOCAL_CLIENT_VERSION = "v2.1.3";

        // Abre la URL de descarga del nuevo .exe una sola vez por clave.
        private static readonly object _updateLock = new object();
        /// <summary>
        /// Compared by ordinal, so keys that differ only in case count as separate. Entries are
        /// never removed, so each key opens a link at most once per process.
        /// </summary>
        private static readonly HashSet<string> _openedUpdateKeys =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Launches the URL through the shell's default handler. Blank, relative or non-https URLs
        /// are ignored, and errors from starting the process are swallowed.
        /// </summary>
        private static void OpenUpdateLinkOnce(string url, string key)
        {
            if (string.IsNullOrWhiteSpace(url)) return;
            Uri uri;
            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri) ||
                uri.Scheme != Uri.UriSchemeHttps) return;
            // A blank key becomes "global", so all blank-key callers share one slot.
            if (string.IsNullOrWhiteSpace(key)) key = "global";
            // The key is claimed under the lock before launching, so two threads with the same key
            // cannot both open it. It stays claimed even if Process.Start then fails.
            lock (_updateLock)
            {
                if (_openedUpdateKeys.Contains(key)) return;
                _openedUpdateKeys.Add(key);
            }
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = uri.AbsoluteUri,
                    UseShellExecute = true,
                });
            }
            catch { }
        }

        /// <summary>
        /// Strips a leading v/V and compares as System.Version. For example, "v2.1.3" against
        /// "v2.2" gives 2.1.3 &lt; 2.2, which is true. Blank or unparsable input returns false;
        /// "v3" counts as unparsable because Version needs at least two parts.
        /// </summary>
        private static bool IsLocalVersionOutdated(string local, string remote)
        {
            if (string.IsNullOrWhiteSpace(local) || string.IsNullOrWhiteSpace(remote)) return false;
            Version lv, rv;
            if (!Version.TryParse(local.Trim().TrimStart('v', 'V'), out lv)) return false;
            if (!Version.TryParse(remote.Trim().TrimStart('v', 'V'), out rv)) return false;
            return lv < rv;
        }

        /// <summary>
        /// Passes a null indicator key, so the cache key ends in "|" and the permission check is
        /// skipped.
        /// </summary>
        public static bool ValidateNow(string serialKey, out string failMessage)
        {
            return ValidateNow(serialKey, null, out failMessage);
        }

        /// <summary>
        /// Each early return goes through Fail, so the first failing check decides the message and
        /// the cached state.
        /// </summary>
        public static bool ValidateNow(string serialKey, string indicatorKey, out string failMessage)
        {
            CacheEntry entry = GetOrCreateCacheEntry(BuildCacheKey(serialKey, indicatorKey));
            // Stamped before any check, so a failed result is also reused by TryRefreshIfDue for
            // the next ten minutes.
            entry.LastCheckUtc = DateTime.UtcNow;
            entry.LastSerial = (serialKey ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(entry.LastSerial))
            {
                return Fail(entry, out failMessage,
                    "LIC-01",
                    "[LICENCIA] Falta el serial de activación",
                    "No se detectó ningún serial ingresado.\n\nAcción:\n1) Abre el indicador.\n2) Pega tu serial completo (sin espacios).\n3) Reintenta.",
                    false);
            }

            // Normalizing first means dashes, spaces and case in the machine id do not matter. An
            // empty id fails with EQU-01 before any network call.
            string localMidNorm = NormalizeId(GetMachineIdSafe());
            if (string.IsNullOrWhiteSpace(localMidNorm))
            {
                return Fail(entry, out failMessage,
                    "EQU-01",
                    "[EQUIPO] No se pudo validar esta PC",
                    "No se pudo obtener el identificador del equipo.\n\nAcción:\n1) Reinicia NinjaTrader.\n2) Ejecuta NinjaTrader como Administrador.\n3) Si persiste, reinstala NinjaTrader o contacta soporte.\n\nSoporte:\n• WhatsApp: 1-555-010-0000\n• Email: soporte@licencias.example",
                    false);
            }

            // The request body has the shape {"key":serial,"mid":machineId}.
            var ser = new JavaScriptSerializer();
            string requestJson = ser.Serialize(new Dictionary<string, string>
            {
                { "key", entry.LastSerial },
                { "mid", localMidNorm },
            });

            string raw;
            HttpFailKind httpFailKind;
            HttpStatusCode? httpStatus;
            string httpDetail;

            const string SUPPORT_CONTACT =
                "Soporte:\n• WhatsApp: 1-555-010-0000\n• Email: soporte@licencias.example";

            if (!TryHttpPostJson(LICENSE_API_URL, requestJson, out raw,
                    out httpFailKind, out httpStatus, out httpDetail))
            {
                string offlineReason;
                // The grace path does not update LastSuccessfulValidationUtc, so the hour is
                // counted from the last real server success and cannot be extended by further
                // offline checks.
                if (TryAllowOfflineGrace(entry, localMidNorm, out offlineReason))
                {
                    entry.LastOk = true;
                    entry.LastFail = string.Empty;
                    failMessage = string.Empty;
                    return true;
                }

                // Server means an HTTP response with an error status arrived; anything else is
                // treated as a connection problem.
                string code = httpFailKind == HttpFailKind.Server ? "SRV-01" : "CONN-01";
                string header = httpFailKind == HttpFailKind.Server
                    ? "[SERVIDOR] Servidor de licencias no disponible"
                    : "[CONEXIÓN] Sin acceso al servidor de licencias";

                // DateTime.MinValue means this cache entry has never had a full success in this
                // process.
                string graceLine = entry.LastSuccessfulValidationUtc == DateTime.MinValue
                    ? "Última validación correcta: (ninguna)"
                    : $"Última validación correcta: {entry.LastSuccessfulValidationUtc:yyyy-MM-dd HH:mm:ss} (UTC)";

                string graceStatusLine;
                if (entry.LastSuccessfulValidationUtc == DateTime.MinValue)
                {
                    graceStatusLine = "Gracia offline: " + FormatDuration(OFFLINE_GRACE_PERIOD) +
                                      " (requiere una validación previa)";
                }
                else
                {
                    // For example, a success 40 minutes ago leaves 20 minutes, shown as
                    // "disponible por 20 min".
                    TimeSpan graceElapsed = DateTime.UtcNow - entry.LastSuccessfulValidationUtc;
                    TimeSpan graceRemaining = OFFLINE_GRACE_PERIOD - graceElapsed;
                    graceStatusLine = graceRemaining > TimeSpan.Zero
                        ? "Gracia offline: disponible por " + FormatDuration(graceRemaining)
                        : "Gracia offline: " + FormatDuration(OFFLINE_GRACE_PERIOD) + " (ya venció)";
                }

                // Adds the numeric and named HTTP status and the truncated error body, each only
                // when present.
                string httpDetailLine =
                    (httpStatus.HasValue ? $"HTTP: {(int)httpStatus.Value} {httpStatus.Value}\n" : "") +
                    (!string.IsNullOrWhiteSpace(httpDetail) ? "Detalle: " + httpDetail + "\n" : "");

                string body =
                    "No se pudo verificar la licencia por falta de conexión con el servidor.\n\n" +
                    graceLine + "\n" + graceStatusLine + "\n\n" +
                    (string.IsNullOrWhiteSpace(httpDetailLine) ? "" : httpDetailLine + "\n") +
                    "Acción:\n" +
                    "1) Revisa tu conexión a internet (Wi-Fi / cable / VPN / proxy).\n" +
                    "2) Reintenta en unos minutos.\n" +
                    "3) Si persiste, contacta soporte.\n\n" +
                    SUPPORT_CONTACT;

                return Fail(entry, out failMessage, code, header, body, false);
            }

            // A literal "null" body is handled the same as an empty one.
            if (string.IsNullOrWhiteSpace(raw) || raw.Trim().Equals("null", StringComparison.OrdinalIgnoreCase))
            {
                return Fail(entry, out failMessage,
                    "SRV-02",
                    "[SERVIDOR] Respuesta inválida",
                    "El servidor devolvió una respuesta vacía o inválida.\n\nAcción:\n1) Reintenta.\n2) Si persiste, contacta soporte.\n\nSoporte:\n• WhatsApp: 1-555-010-0000\n• Email: soporte@licencias.example",
                    false);
            }

            ApiResponse resp;
            try
            {
                // Fields missing from the JSON keep their defaults, so ok stays false and
                // expiracion stays 0.
                resp = ser.Deserialize<ApiResponse>(raw);
            }
            catch
            {
                return Fail(entry, out failMessage,
                    "SRV-02",
                    "[SERVIDOR] Respuesta inválida",
                    "El servidor devolvió una respuesta que no se pudo interpretar.\n\nAcción:\n1) Reintenta.\n2) Si persiste, contacta soporte.\n\nSoporte:\n• WhatsApp: 1-555-010-0000\n• Email: soporte@licencias.example",
                    false);
            }

            if (resp == null)
            {
                return Fail(entry, out failMessage,
                    "SRV-03",
                    "[SERVIDOR] Datos incompletos",
                    "La licencia existe pero los datos están incompletos.\n\nAcción:\nContacta soporte.\n\nSoporte:\n• WhatsApp: 1-555-010-0000\n• Email: soporte@licencias.example",
                    false);
            }

            // --- Versión remota (todas las respuestas llevan este campo) ---
            if (resp.version != null &&
                IsLocalVersionOutdated(LOCAL_CLIENT_VERSION, resp.version.last))
            {
                // The version check runs before the ok flag, so an outdated client fails with
                // VER-01 even when the license would otherwise pass. The "upd|" plus version key
                // opens the link once for each advertised version.
                string remoteVer = resp.version.last ?? "(desconocida)";
                OpenUpdateLinkOnce(resp.version.url ?? string.Empty, "upd|" + remoteVer);
                return Fail(entry, out failMessage,
                    "VER-01",
                    "[ACTUALIZACIÓN REQUERIDA]",
                    "Tu RalsaDex está desactualizado.\n\n" +
                    "Versión instalada: " + LOCAL_CLIENT_VERSION + "\n" +
                    "Versión requerida:  " + remoteVer + "\n\n" +
                    "El archivo de actualización se descargó automáticamente.\n" +
                    "Ubicación: Carpeta Descargas de tu computador.\n" +
                    "Nombre del archivo: YJTradersCliente\n\n" +
                    "Acción:\n" +
                    "1) Cierre NinjaTrader completamente.\n" +
                    "2) Dirijase a su carpeta de descarga.\n" +
                    "3) Haga doble clic sobre YJTradersCliente.exe.\n" +
                    "4) Windows le pedira que confirmes que quieres instalarlo, presione Si.\n" +
                    "5) Pulse finalizar instalacion.\n" +
                    "6) Vuelva a abrir NinjaTrader.",
                    false);
            }

            // --- Respuesta no-ok ---
            if (!resp.ok)
            {
                // A blank code becomes LIC-00. Codes with no case of their own go to the default
                // branch and are shown as they were received.
                string reason = string.IsNullOrWhiteSpace(resp.code) ? "LIC-00" : resp.code.Trim();
                switch (reason)
                {
                    case "LIC-02":
                        return Fail(entry, out failMessage, "LIC-02",
                            "[LICENCIA] Serial no encontrado",
                            "El serial no existe en el servidor.\n\nAcción:\n1) Verifica que lo copiaste completo (sin espacios).\n2) Si está correcto, contacta soporte.\n\nSoporte:\n• WhatsApp: 1-555-010-0000\n• Email: soporte@licencias.example", false);
                    case "LIC-03":
                        return Fail(entry, out failMessage, "LIC-03",
                            "[LICENCIA] Licencia desactivada",
                            "Tu licencia está desactivada.\n\nAcción:\nContacta soporte para reactivación.\n\nSoporte:\n• WhatsApp: 1-555-010-0000\n• Email: soporte@licencias.example", false);
                    case "LIC-04":
                        return Fail(entry, out failMessage, "LIC-04",
                            "[LICENCIA] Expiración incorrecta",
                            "La licencia tiene una expiración inválida.\n\nAcción:\nContacta soporte.\n\nSoporte:\n• WhatsApp: 1-555-010-0000\n• Email: soporte@licencias.example", false);
                    case "LIC-06":
                        return Fail(entry, out failMessage, "LIC-06",
                            "[LICENCIA] Equipo no asignado en servidor",
                            "La licencia existe, pero no tiene un equipo asignado.\n\nAcción:\nContacta soporte.\n\nSoporte:\n• WhatsApp: 1-555-010-0000\n• Email: soporte@licencias.example", false);
                    case "EQU-02":
                        return Fail(entry, out failMessage, "EQU-02",
                            "[EQUIPO] Licencia usada en otra computadora",
                            "Este serial ya fue activado en otra PC.\nCada licencia solo puede usarse en un equipo a la vez.\n\nAcción:\nContacta soporte para transferir o renovar tu licencia.\n\nSoporte:\n• WhatsApp: 1-555-010-0000\n• Email: soporte@licencias.example", false);
                    case "SRV-01":
                        return Fail(entry, out failMessage, "SRV-01",
                            "[SERVIDOR] Error interno",
                            "Ocurrió un error en el servidor de licencias.\n\nAcción:\n1) Reintenta.\n2) Si persiste, contacta soporte.\n\nSoporte:\n• WhatsApp: 1-555-010-0000\n• Email: soporte@licencias.example", false);
                    default:
                        return Fail(entry, out failMessage, reason,
                            "[LICENCIA] No se pudo validar",
                            "La licencia no pudo validarse.\n\nAcción:\nContacta soporte e indica este código.\n\nSoporte:\n• WhatsApp: 1-555-010-0000\n• Email: soporte@licencias.example", false);
                }
            }

            // --- Verificar expiración ---
            if (resp.expiracion <= 0)
            {
                // expiracion is in Unix milliseconds; zero or negative, including a missing field,
                // fails as LIC-04.
                return Fail(entry, out failMessage,
                    "LIC-04",
                    "[LICENCIA] Expiración incorrecta",
                    "La licencia tiene una expiración inválida.\n\nAcción:\nContacta soporte.\n\nSoporte:\n• WhatsApp: 1-555-010-0000\n• Email: soporte@licencias.example",
                    false);
            }

            DateTime expUtc;
            try
            {
                // FromUnixTimeMilliseconds throws for values outside the range DateTimeOffset
                // supports; that is reported as LIC-05.
                expUtc = DateTimeOffset.FromUnixTimeMilliseconds(resp.expiracion).UtcDateTime;
            }
            catch
            {
                return Fail(entry, out failMessage,
                    "LIC-05",
                    "[LICENCIA] Expiración no válida",
                    "No se pudo interpretar la fecha de expiración.\n\nAcción:\nContacta soporte.\n\nSoporte:\n• WhatsApp: 1-555-010-0000\n• Email: soporte@licencias.example",
                    false);
            }

            // Both sides are in UTC, so the local time zone does not move the cutoff.
            if (DateTime.UtcNow > expUtc)
            {
                return Fail(entry, out failMessage,
                    "EXP-01",
                    "[EXPIRACIÓN] Indicador expirado",
                    "Expiró el " + expUtc.ToString("yyyy-MM-dd HH:mm:ss") + " (UTC)\n\n" +
                    "Acción:\nRenueva tu licencia con soporte.\n\nSoporte:\n• WhatsApp: 1-555-010-0000\n• Email: soporte@licencias.example",
                    false);
            }

            // --- Guard de suscripción (fail-open: si indicadores == null, todo está permitido) ---
            if (!string.IsNullOrWhiteSpace(indicatorKey) && resp.indicadores != null &&
                !IsIndicatorIncluded(resp.indicadores, indicatorKey))
            {
                // The indicator key is shown as given, trimmed or not.
                return Fail(entry, out failMessage,
                    "PERM-01",
                    "[PERMISOS] Indicador no incluido en tu plan",
                    indicatorKey + " no forma parte de tu licencia actual.\n\n" +
                    "Acción:\nContacta soporte para conocer planes disponibles y activarlo.\n\n" +
                    "Soporte:\n• WhatsApp: 1-555-010-0000\n• Email: soporte@licencias.example",
                    false);
            }

            // Only this full-success path records LastSuccessfulValidationUtc, LastExpUtc and
            // LastLicMidNorm, which offline grace later relies on.
            entry.LastOk = true;
            entry.LastFail = string.Empty;
            entry.LastSuccessfulValidationUtc = DateTime.UtcNow;
            entry.LastExpUtc = expUtc;
            entry.LastLicMidNorm = localMidNorm;
            failMessage = string.Empty;
            return true;
        }

        /// <summary>
        /// Refreshes with a null indicator key, so it shares the cache entry with the two-argument
        /// ValidateNow.
        /// </summary>
        public static bool TryRefreshIfDue(string serialKey, out string failMessage)
        {
            return TryRefreshIfDue(serialKey, null, out failMessage);
        }

        /// <summary>
        /// Returns the cached verdict while it is fresh, and otherwise revalidates against the
        /// server.
        /// </summary>
        public static bool TryRefreshIfDue(string serialKey, string indicatorKey, out string failMessage)
        {
            CacheEntry entry = GetOrCreateCacheEntry(BuildCacheKey(serialKey, indicatorKey));

            // The cache key already contains the trimmed serial, so this mismatch mostly catches a
            // new entry whose LastSerial is still empty. A blank serial matches that empty value
            // but then falls through, because LastCheckUtc is still MinValue.
            if (!string.Equals((serialKey ?? string.Empty).Trim(), entry.LastSerial, StringComparison.Ordinal))
                return ValidateNow(serialKey, indicatorKey, out failMessage);

            // Within ten minutes of the last check, whether it passed or failed, the stored result
            // is returned without a network call.
            if (entry.LastCheckUtc != DateTime.MinValue &&
                (DateTime.UtcNow - entry.LastCheckUtc) < LICENSE_REFRESH_INTERVAL)
            {
                failMessage = entry.LastFail;
                return entry.LastOk;
            }

            return ValidateNow(serialKey, indicatorKey, out failMessage);
        }

        // -------------------------
        // === HELPERS ===
        // -------------------------

        private static bool Fail(
            CacheEntry entry, out string failMessage,
            string code, string header, string body, bool includeSupport)
        {
            // Sets the failed state and the message together, so the cached result and what the
            // caller sees stay the same. The message is the header, then "Código: " and the code,
            // then the body. It returns false so callers can return Fail(...) directly.
            entry.LastOk = false;
            entry.LastFail = header + "\nCódigo: " + code + "\n\n" + body;
            failMessage = entry.LastFail;
            return false;
        }

        // Formatea una duración para mostrar en mensajes (lenguaje natural).
        private static string FormatDuration(TimeSpan t)
        {
            // Under an hour, minutes are truncated: 59.9 minutes becomes "59 min". Whole hours
            // give "1 h", and other values get one decimal, so 90 minutes becomes "1.5 h" using
            // the current culture's decimal separator.
            if (t.TotalMinutes < 60)
                return ((int)t.TotalMinutes) + " min";
            if (Math.Abs(t.TotalHours - Math.Round(t.TotalHours)) < 0.0001)
                return ((int)Math.Round(t.TotalHours)) + " h";
            return t.TotalHours.ToString("F1") + " h";
        }

        /// <summary>
        /// Grace is refused, in this order, when there has been no prior success, when the last
        /// success is more than one hour old, when the recorded expiration has passed, or when the
        /// machine id differs from the one stored at that success.
        /// </summary>
        private static bool TryAllowOfflineGrace(CacheEntry entry, string localMidNorm, out string failReason)
        {
            failReason = string.Empty;
            if (entry.LastSuccessfulValidationUtc == DateTime.MinValue)
            {
                failReason = "No hay validación previa.";
                return false;
            }
            if ((DateTime.UtcNow - entry.LastSuccessfulValidationUtc) > OFFLINE_GRACE_PERIOD)
            {
                failReason = "La gracia ya venció.";
                return false;
            }
            // A MinValue expiration means none was recorded, so this check is skipped.
            if (entry.LastExpUtc != DateTime.MinValue && DateTime.UtcNow > entry.LastExpUtc)
            {
                failReason = "La licencia expiró.";
                return false;
            }
            // A blank stored machine id skips the machine check.
            if (!string.IsNullOrWhiteSpace(entry.LastLicMidNorm) &&
                !string.Equals(localMidNorm, entry.LastLicMidNorm, StringComparison.Ordinal))
            {
                failReason = "Equipo distinto al validado previamente.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true only when GetResponse completes. HttpWebRequest throws a WebException for
        /// error statuses, which is handled below.
        /// </summary>
        private static bool TryHttpPostJson(
            string url,
            string jsonBody,
            out string body,
            out HttpFailKind failKind,
            out HttpStatusCode? status,
            out string detail)
        {
            body = null;
            failKind = HttpFailKind.None;
            status = null;
            detail = null;
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.Timeout = HTTP_TIMEOUT_MS;
                req.ReadWriteTimeout = HTTP_TIMEOUT_MS;
                // Closes the connection after each call instead of keeping it open for reuse.
                req.KeepAlive = false;
                req.ContentType = "application/json";
                var bytes = Encoding.UTF8.GetBytes(jsonBody ?? string.Empty);
                using (var s = req.GetRequestStream())
                    s.Write(bytes, 0, bytes.Length);
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var s = resp.GetResponseStream())
                using (var r = new StreamReader(s ?? Stream.Null, Encoding.UTF8))
                {
                    body = r.ReadToEnd();
                    return true;
                }
            }
            catch (WebException wex)
            {
                // A WebException that carries a response is classed as Server, with its status and
                // body. One without a response is classed as Connection, with the
                // WebExceptionStatus name, such as Timeout.
                var resp = wex.Response as HttpWebResponse;
                if (resp != null)
                {
                    status = resp.StatusCode;
                    try
                    {
                        using (var s = resp.GetResponseStream())
                        using (var r = new StreamReader(s ?? Stream.Null, Encoding.UTF8))
                        {
                            var rb = r.ReadToEnd();
                            if (!string.IsNullOrWhiteSpace(rb))
                                detail = rb.Length > 120 ? rb.Substring(0, 120) + "..." : rb;
                        }
                    }
                    catch { }
                    // Set even when reading the error body failed, since a status code was
                    // received.
                    failKind = HttpFailKind.Server;
                    return false;
                }
                failKind = HttpFailKind.Connection;
                detail = wex.Status.ToString();
                return false;
            }
            catch (Exception ex)
            {
                // Any other exception, such as one raised while building or sending the request,
                // is treated as a connection problem with its message as the detail.
                failKind = HttpFailKind.Connection;
                detail = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Both parts are trimmed and null becomes empty. For example, " ABC " with a null
        /// indicator key gives "ABC|".
        /// </summary>
        private static string BuildCacheKey(string serialKey, string indicatorKey)
        {
            string sk = (serialKey ?? string.Empty).Trim();
            string ik = (indicatorKey ?? string.Empty).Trim();
            return sk + "|" + ik;
        }

        /// <summary>
        /// Creation is locked so concurrent callers get the same instance. The returned entry's
        /// fields are then read and written outside the lock.
        /// </summary>
        private static CacheEntry GetOrCreateCacheEntry(string cacheKey)
        {
            lock (_cacheLock)
            {
                CacheEntry entry;
                if (!_cache.TryGetValue(cacheKey, out entry))
                {
                    entry = new CacheEntry();
                    _cache[cacheKey] = entry;
                }
                return entry;
            }
        }

        /// <summary>
        /// Unknown keys are denied. A listed key whose field is null counts as allowed, except the
        /// remote-master copier key, which defaults to denied.
        /// </summary>
        private static bool IsIndicatorIncluded(ApiIndicators ind, string indicatorKey)
        {
            if (string.Equals(indicatorKey, "YJEstrategy", StringComparison.Ordinal))
                return ind.YJEstrategy ?? true;
            if (string.Equals(indicatorKey, "YJNubePro", StringComparison.Ordinal))
                return ind.YJNubePro ?? true;
            if (string.Equals(indicatorKey, "YJTradeCopier", StringComparison.Ordinal))
                return ind.YJTradeCopier ?? true;
            if (string.Equals(indicatorKey, "YJTradeCopierRemoteMaster", StringComparison.Ordinal))
                return ind.YJTradeCopierRemoteMaster ?? false;
            if (string.Equals(indicatorKey, "YJOrderLinePro", StringComparison.Ordinal))
                return ind.YJOrderLinePro ?? true;
            if (string.Equals(indicatorKey, "YJBarTimerProgress", StringComparison.Ordinal))
                return ind.YJBarTimerProgress ?? true;
            if (string.Equals(indicatorKey, "YJTradingJournal", StringComparison.Ordinal))
                return ind.YJTradingJournal ?? true;
            return false;
        }

        /// <summary>
        /// For example, " ab-12 cd " becomes "AB12CD". Null gives an empty string, which
        /// ValidateNow treats as a missing machine id.
        /// </summary>
        private static string NormalizeId(string s)
        {
            if (s == null) return string.Empty;
            return s.Trim()
                .Replace(" ", "")
                .Replace("\t", "")
                .Replace("\r", "")
                .Replace("\n", "")
                .Replace("-", "")
                .ToUpperInvariant();
        }

        // -------------------------
        // === MACHINE ID ===
        // -------------------------

        private static string GetMachineIdSafe()
        {
            // The first type's property names are tried first, then the second type's. If neither
            // yields a value, the result is an empty string.
            string mid = GetStaticStringProperty(
                "NinjaTrader.Cbi.License, NinjaTrader.Core",
                new[] { "MachineId", "MachineID", "InstallId", "InstallID", "InstallationId", "InstallationID" });
            if (!string.IsNullOrWhiteSpace(mid)) return mid;

            mid = GetStaticStringProperty(
                "NinjaTrader.Core.Globals, NinjaTrader.Core",
                new[] { "MachineId", "MachineID", "InstallId", "InstallID", "InstallationId", "InstallationID" });
            return mid ?? string.Empty;
        }

        /// <summary>
        /// Loads the type by assembly-qualified name and returns the first public static property
        /// whose value is a non-blank string. Any exception, or finding nothing, gives null.
        /// </summary>
        private static string GetStaticStringProperty(string qualifiedTypeName, string[] propNames)
        {
            try
            {
                Type t = Type.GetType(qualifiedTypeName);
                if (t == null) return null;
                foreach (var name in propNames)
                {
                    PropertyInfo pi = t.GetProperty(name, BindingFlags.Public | BindingFlags.Static);
                    if (pi == null) continue;
                    object v = pi.GetValue(null, null);
                    if (v == null) continue;
                    string sv = v.ToString();
                    if (!string.IsNullOrWhiteSpace(sv)) return sv;
                }
            }
            catch { }
            return null;
        }

        // -------------------------
        // === MODELOS ===
        // -------------------------

        private class ApiResponse
        {
            public bool ok { get; set; }
            public string code { get; set; }
            public long expiracion { get; set; }
            /// <summary>
            /// Null means the response had no permission block, so ValidateNow skips the permission
            /// check.
            /// </summary>
            public ApiIndicators indicadores { get; set; }
            public ApiVersion version { get; set; }
        }

        // Bloque "indicadores" — todos Nullable<bool> (null = campo ausente)
        private class ApiIndicators
        {
            public bool? YJEstrategy { get; set; }
            public bool? YJNubePro { get; set; }
            public bool? YJTradeCopier { get; set; }
            public bool? YJTradeCopierRemoteMaster { get; set; }
            public bool? YJOrderLinePro { get; set; }
            public bool? YJBarTimerProgress { get; set; }
            public bool? YJTradingJournal { get; set; }
        }

        // Bloque "version" — last = versión del indicador más reciente; url = ruta del instalador
        private class ApiVersion
        {
            public string last { get; set; }
            public string url { get; set; }
        }

        // -------------------------
        // === CACHE ===
        // -------------------------

        private sealed class CacheEntry
        {
            /// <summary>
            /// Defaults to false, so an entry that has never been validated reads as failed.
            /// </summary>
            public bool LastOk;
            public string LastFail = string.Empty;
            /// <summary>
            /// MinValue marks an entry that has never been checked, which forces TryRefreshIfDue to
            /// validate.
            /// </summary>
            public DateTime LastCheckUtc = DateTime.MinValue;
            public string LastSerial = string.Empty;

            // Gracia offline por licencia
            public DateTime LastSuccessfulValidationUtc = DateTime.MinValue;
            public DateTime LastExpUtc = DateTime.MinValue;
            // mid normalizado cacheado — usado en gracia offline para atar al equipo
            public string LastLicMidNorm = string.Empty;
        }

        /// <summary>
        /// Connection covers failures with no HTTP response; Server covers an HTTP response with an
        /// error status.
        /// </summary>
        private enum HttpFailKind { None, Connection, Server }

        // -------------------------
        // === ESTADO ESTÁTICO ===
        // -------------------------
        private static readonly object _cacheLock = new object();
        /// <summary>
        /// Grows by one entry for each distinct serial|indicator pair, and entries are never
        /// removed.
        /// </summary>
        private static readonly Dictionary<string, CacheEntry> _cache =
            new Dictionary<string, CacheEntry>(StringComparer.Ordinal);
    }
}
