/*
 * Keeps player records in an ISaveBackend and decides who may join. Legacy clients prove who they
 * are with a per-player token whose hash is stored, web accounts use a salted password hash, and
 * the configured admin name is accepted by IP whitelist. Authenticate, AuthenticateAccount and the
 * admin path each add the id to the in-memory online set and write the record back through
 * UpsertPlayer. New records come from CreateRecord, which takes ids from ServerMetaStore and parks
 * the plain token in a single slot. TakeIssuedToken must drain that slot before the next
 * CreateRecord overwrites it. Lookups by name, email and token scan every stored player.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Zendenia.Core.Model;
using Zendenia.Core.Persistence;
using Zendenia.Core.World;

namespace Zendenia.Core.Services
{
    public sealed class PlayerRegistry
    {
        private readonly ISaveBackend backend;
        private readonly ServerMetaStore meta;
        /// <summary>
        /// Plain token from the most recent CreateRecord, paired with its owner id below. Only the
        /// hash goes on the record, so this one-slot handoff is the only place the plain token
        /// exists until TakeIssuedToken reads and clears it.
        /// </summary>
        private string lastIssuedToken;
        private int lastIssuedPlayerId;
        /// <summary>
        /// Ids of connected players. The set lives only in memory and is never persisted, so it
        /// starts empty on every construction.
        /// </summary>
        private readonly HashSet<int> online = new HashSet<int>();
        /// <summary>
        /// Held by the account methods around their find-then-write sequences. Two concurrent
        /// registrations or links through those methods therefore cannot both pass the name or
        /// email uniqueness check.
        /// </summary>
        private readonly object accountGate = new object();

        public PlayerRegistry(ISaveBackend backend, ServerMetaStore meta)
        {
            if (backend == null) throw new ArgumentNullException("backend");
            if (meta == null) throw new ArgumentNullException("meta");
            this.backend = backend;
            this.meta = meta;
            // Finds the highest stored id and hands it to meta.EnsureAbove before any allocation.
            // CreateRecord still re-checks each allocated id against the backend.
            int maxId = 0;
            foreach (PlayerRecord p in backend.Players)
            {
                if (p.Id > maxId) maxId = p.Id;
            }
            meta.EnsureAbove(maxId);
        }

        public int OnlineCount { get { return online.Count; } }
        /// <summary>
        /// Returns the live set itself, not a copy, so callers see later MarkOnline and MarkOffline
        /// changes.
        /// </summary>
        public IReadOnlyCollection<int> OnlineIds { get { return online; } }
        public IReadOnlyCollection<PlayerRecord> All { get { return backend.Players; } }
        public ISaveBackend Backend { get { return backend; } }

        public bool IsOnline(int playerId)
        {
            return playerId > 0 && online.Contains(playerId);
        }

        public PlayerRecord Get(int playerId)
        {
            // Ids of zero or below mean no profile. Returning null for them is what lets
            // Authenticate treat a first-time client as new.
            return playerId <= 0 ? null : backend.GetPlayer(playerId);
        }

        public AuthResult Authenticate(
            int playerId,
            string token,
            string requestedName,
            string suppliedPassword,
            string requiredPassword,
            string remoteAddress = "",
            string adminName = "",
            string adminIpWhitelist = "")
        {
            // A non-empty server password is compared ordinally before anything else. A null
            // supplied password counts as empty, so it fails instead of throwing.
            if (!string.IsNullOrEmpty(requiredPassword)
                && !string.Equals(suppliedPassword ?? string.Empty, requiredPassword, StringComparison.Ordinal))
            {
                return Fail("Неверный пароль сервера");
            }

            string normalizedName = Identity.SanitizeName(requestedName);
            // When the sanitized requested name matches the admin name case-insensitively, the
            // token path is skipped entirely and only the IP whitelist decides.
            if (!string.IsNullOrWhiteSpace(adminName)
                && string.Equals(normalizedName, adminName, StringComparison.OrdinalIgnoreCase))
            {
                return AuthenticateAdmin(adminName, remoteAddress, adminIpWhitelist);
            }

            PlayerRecord record = Get(playerId);
            bool created = false;
            string issuedToken = string.Empty;

            // For an unknown or non-positive id, a fresh record is created under a newly allocated
            // id, and the client's id is not reused. Its plain token is taken at once so it can be
            // returned in PlainToken.
            if (record == null)
            {
                record = CreateRecord(requestedName);
                created = true;
                issuedToken = TakeIssuedToken(record.Id);
                Log.Info("[Auth] Новый игрок: " + record.Name + " #" + record.Id);
            }
            else
            {
                // For an existing profile, the client's token is hashed and compared with the
                // stored hash.
                string providedHash = Identity.HashToken(token);
                if (!string.Equals(record.TokenHash, providedHash, StringComparison.Ordinal))
                {
                    return Fail("Неверный токен профиля. Удалите profile.json и войдите заново.");
                }

                string banReason;
                if (IsBanned(record, out banReason))
                {
                    return Fail("Вы забанены: " + banReason);
                }

                // This is reached only when IsBanned returned false, so a Banned flag still set
                // here means the ban has expired; it is cleared and saved.
                if (record.Banned)
                {
                    record.Banned = false;
                    record.BanReason = string.Empty;
                    record.BanUntil = string.Empty;
                    backend.UpsertPlayer(record);
                }

                // A blank requested name keeps the current name. A changed name goes through
                // MakeUniqueName, which ignores this player's own record, so a case-only change is
                // kept unless another player holds that spelling.
                if (!string.IsNullOrWhiteSpace(requestedName))
                {
                    string newName = Identity.SanitizeName(requestedName);
                    if (!string.Equals(record.Name, newName, StringComparison.Ordinal))
                    {
                        record.Name = MakeUniqueName(newName, record.Id);
                    }
                }
            }

            // The final upsert also persists any rename made above.
            online.Add(record.Id);
            backend.UpsertPlayer(record);

            return new AuthResult
            {
                Success = true,
                IsNewPlayer = created,
                Record = record,
                PlainToken = issuedToken
            };
        }

        // ---- Аккаунты (веб-аутентификация) ----

        /// <summary>Регистрация аккаунта с почтой и паролем.</summary>
        public AuthResult RegisterAccount(string name, string email, string password, string reservedName = "")
        {
            // Example: "  Ivan_7 " trims to "Ivan_7", which is six characters long and passes both
            // the length and the character checks.
            string cleanName = (name ?? string.Empty).Trim();
            if (cleanName.Length < 3 || cleanName.Length > 20)
            {
                return Fail("Ник: от 3 до 20 символов.");
            }
            for (int i = 0; i < cleanName.Length; i++)
            {
                char c = cleanName[i];
                if (!char.IsLetterOrDigit(c) && c != '_' && c != '-' && c != ' ')
                {
                    return Fail("Ник: только буквы, цифры, пробел, дефис и подчёркивание.");
                }
            }
            // The name must already be in SanitizeName's form. CheckCredentials and
            // AuthenticateAccount sanitize the login input before FindByName, so the stored name
            // must equal that form to be found.
            if (!string.Equals(Identity.SanitizeName(cleanName), cleanName, StringComparison.Ordinal))
            {
                return Fail("Ник содержит недопустимые символы.");
            }
            // Reserved names are compared after trimming and without regard to case.
            if (!string.IsNullOrWhiteSpace(reservedName)
                && string.Equals(cleanName, reservedName.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return Fail("Этот ник зарезервирован администрацией.");
            }

            // Email is stored trimmed and lower-cased, the same normalization LinkAccount applies.
            string cleanEmail = (email ?? string.Empty).Trim().ToLowerInvariant();
            if (!IsValidEmail(cleanEmail))
            {
                return Fail("Укажите корректный адрес почты.");
            }
            // Length is counted in UTF-16 chars: 7 fails, 8 and 128 pass, 129 fails.
            if (string.IsNullOrEmpty(password) || password.Length < 8 || password.Length > 128)
            {
                return Fail("Пароль: от 8 до 128 символов.");
            }

            lock (accountGate)
            {
                if (FindByName(cleanName) != null) return Fail("Этот ник уже занят.");
                if (FindByEmail(cleanEmail) != null) return Fail("Эта почта уже используется.");

                // CreateRecord allocates the id and saves a token-based record. Its plain token is
                // taken and discarded, so the client never receives it. Name is reassigned because
                // CreateRecord passes the name through MakeUniqueName; the check above, made under
                // the lock, means cleanName is free.
                PlayerRecord record = CreateRecord(cleanName);
                TakeIssuedToken(record.Id);
                record.Name = cleanName;
                record.Email = cleanEmail;
                string hash, salt;
                int iterations;
                // Hash, salt and iteration count are all stored because Verify needs all three
                // back.
                PasswordHasher.Create(password, out hash, out salt, out iterations);
                record.PasswordHash = hash;
                record.PasswordSalt = salt;
                record.PasswordIterations = iterations;
                record.CreatedAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                record.LastSeen = record.CreatedAt;
                backend.UpsertPlayer(record);
                Log.Info("[Account] Создан аккаунт «" + record.Name + "» #" + record.Id);
                return new AuthResult { Success = true, IsNewPlayer = true, Record = record };
            }
        }

        /// <summary>Проверка ника и пароля аккаунта.</summary>
        public AuthResult CheckCredentials(string requestedName, string suppliedPassword)
        {
            // Sanitized the same way registration requires, so the stored name is what is looked
            // up.
            string name = Identity.SanitizeName(requestedName);
            lock (accountGate)
            {
                PlayerRecord record = FindByName(name);
                // An unknown name and a wrong password return the same message.
                if (record == null) return Fail("Неверный ник или пароль.");
                // A record without a password hash is a legacy token profile; LinkAccount is what
                // adds a password to it.
                if (string.IsNullOrEmpty(record.PasswordHash))
                {
                    return Fail("Аккаунт ещё не привязан к паролю. Привяжите старый профиль в клиенте.");
                }
                if (!PasswordHasher.Verify(suppliedPassword, record.PasswordHash, record.PasswordSalt,
                    record.PasswordIterations))
                {
                    return Fail("Неверный ник или пароль.");
                }
                string banReason;
                // Unlike the login methods, this does not mark the player online, clear an expired
                // ban flag or save anything.
                if (IsBanned(record, out banReason)) return Fail("Вы забанены: " + banReason);
                return new AuthResult { Success = true, Record = record };
            }
        }

        /// <summary>
        /// Turns a legacy token profile into a password account. The client's plain token serves as
        /// the link code and is matched through its hash.
        /// </summary>
        public AuthResult LinkAccount(string token, string email, string password)
        {
            if (string.IsNullOrWhiteSpace(token)) return Fail("Код привязки не указан.");
            string cleanEmail = (email ?? string.Empty).Trim().ToLowerInvariant();
            if (!IsValidEmail(cleanEmail)) return Fail("Укажите корректный адрес почты.");
            if (string.IsNullOrEmpty(password) || password.Length < 8 || password.Length > 128)
            {
                return Fail("Пароль: от 8 до 128 символов.");
            }

            lock (accountGate)
            {
                PlayerRecord record = FindByToken(token.Trim());
                if (record == null) return Fail("Код привязки недействителен. Скопируйте его в клиенте заново.");
                // A record can be linked to a password only once.
                if (!string.IsNullOrEmpty(record.PasswordHash))
                {
                    return Fail("Аккаунт уже привязан к паролю. Войдите с ником и паролем.");
                }
                PlayerRecord busy = FindByEmail(cleanEmail);
                // The email may already belong to this same record, for example when a link is
                // retried after an earlier change.
                if (busy != null && busy.Id != record.Id) return Fail("Эта почта уже используется.");

                record.Email = cleanEmail;
                string hash, salt;
                int iterations;
                PasswordHasher.Create(password, out hash, out salt, out iterations);
                record.PasswordHash = hash;
                record.PasswordSalt = salt;
                record.PasswordIterations = iterations;
                backend.UpsertPlayer(record);
                Log.Info("[Account] Пароль привязан к «" + record.Name + "» #" + record.Id);
                return new AuthResult { Success = true, Record = record };
            }
        }

        /// <summary>Вход клиента: по паролю аккаунта либо по токену старого профиля.</summary>
        public AuthResult AuthenticateAccount(
            int playerId,
            string token,
            string requestedName,
            string suppliedPassword,
            string remoteAddress = "",
            string adminName = "",
            string adminIpWhitelist = "")
        {
            string normalizedName = Identity.SanitizeName(requestedName);
            // The admin name goes through the IP whitelist only while no account by that name has
            // a password. Once one does, the admin logs in by password like any other account.
            if (!string.IsNullOrWhiteSpace(adminName)
                && string.Equals(normalizedName, adminName, StringComparison.OrdinalIgnoreCase))
            {
                PlayerRecord adminRecord = FindByName(adminName);
                if (adminRecord == null || string.IsNullOrEmpty(adminRecord.PasswordHash))
                {
                    return AuthenticateAdmin(adminName, remoteAddress, adminIpWhitelist);
                }
            }
            lock (accountGate)
            {
                // A positive id takes precedence over the name, so the name is not used for lookup
                // when the client sends an id.
                PlayerRecord record = playerId > 0 ? Get(playerId) : FindByName(normalizedName);
                if (record == null)
                {
                    return Fail("Аккаунт не найден. Зарегистрируйтесь на сайте.");
                }
                // Password accounts are checked by password alone. Records without a password fall
                // back to the legacy token and fail with a register prompt when the token is
                // missing or wrong.
                if (!string.IsNullOrEmpty(record.PasswordHash))
                {
                    if (!PasswordHasher.Verify(suppliedPassword, record.PasswordHash, record.PasswordSalt,
                        record.PasswordIterations))
                    {
                        return Fail("Неверный ник или пароль.");
                    }
                }
                else if (string.IsNullOrEmpty(token)
                    || !string.Equals(record.TokenHash, Identity.HashToken(token), StringComparison.Ordinal))
                {
                    return Fail("Аккаунт не зарегистрирован на сайте. Создайте аккаунт.");
                }

                string banReason;
                if (IsBanned(record, out banReason)) return Fail("Вы забанены: " + banReason);
                // An expired ban flag is cleared here and saved by the upsert below.
                if (record.Banned)
                {
                    record.Banned = false;
                    record.BanReason = string.Empty;
                    record.BanUntil = string.Empty;
                }
                online.Add(record.Id);
                record.LastSeen = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                backend.UpsertPlayer(record);
                return new AuthResult { Success = true, IsNewPlayer = false, Record = record };
            }
        }

        /// <summary>
        /// The token is trimmed before hashing, matching LinkAccount. Records with an empty hash
        /// are skipped and the first match is returned.
        /// </summary>
        public PlayerRecord FindByToken(string token)
        {
            if (string.IsNullOrWhiteSpace(token)) return null;
            string hash = Identity.HashToken(token.Trim());
            foreach (PlayerRecord p in backend.Players)
            {
                if (!string.IsNullOrEmpty(p.TokenHash)
                    && string.Equals(p.TokenHash, hash, StringComparison.Ordinal))
                {
                    return p;
                }
            }
            return null;
        }

        /// <summary>
        /// The match ignores case, so records saved with mixed-case email are still found. The
        /// first match wins.
        /// </summary>
        public PlayerRecord FindByEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email)) return null;
            string clean = email.Trim();
            foreach (PlayerRecord p in backend.Players)
            {
                if (!string.IsNullOrEmpty(p.Email)
                    && string.Equals(p.Email, clean, StringComparison.OrdinalIgnoreCase))
                {
                    return p;
                }
            }
            return null;
        }

        private static bool IsValidEmail(string email)
        {
            if (string.IsNullOrEmpty(email) || email.Length > 120) return false;
            int at = email.IndexOf('@');
            if (at <= 0 || at != email.LastIndexOf('@')) return false;
            string domain = email.Substring(at + 1);
            if (domain.Length < 3 || domain.IndexOf('.') <= 0) return false;
            for (int i = 0; i < email.Length; i++)
            {
                if (char.IsWhiteSpace(email[i]) || char.IsControl(email[i])) return false;
            }
            return true;
        }

        private AuthResult AuthenticateAdmin(string adminName, string remoteAddress, string whitelist)
        {
            // The whitelist is checked first, so a rejected address never creates or changes a
            // record.
            if (!IsAddressAllowed(remoteAddress, whitelist))
            {
                Log.Warn("[Auth] Отказ «" + adminName + "»: адрес " + remoteAddress + " не в белом списке.");
                return Fail("Неверный адрес. Профиль «Владыка» доступен только с разрешённого IP.");
            }
            // A first login creates the record and then sets Name to exactly adminName, overriding
            // any uniquified name. Every successful login forces the Owner role, lifts any ban and
            // stamps LastSeen.
            PlayerRecord record = FindByName(adminName);
            bool created = record == null;
            if (created)
            {
                record = CreateRecord(adminName);
                record.Name = adminName;
            }
            record.Role = PlayerRole.Owner;
            record.Banned = false;
            record.BanReason = string.Empty;
            record.BanUntil = string.Empty;
            record.LastSeen = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            online.Add(record.Id);
            backend.UpsertPlayer(record);
            Log.Info("[Auth] Владелец «" + record.Name + "» #" + record.Id + " с " + remoteAddress);
            // TakeIssuedToken runs after the upsert, but no CreateRecord happens in between, so a
            // newly created admin still gets the plain token. An existing admin gets an empty
            // string.
            return new AuthResult
            {
                Success = true,
                IsNewPlayer = created,
                Record = record,
                PlainToken = created ? TakeIssuedToken(record.Id) : string.Empty
            };
        }

        /// <summary>
        /// Case-insensitive and returns the first match. A null name matches a record whose Name is
        /// null.
        /// </summary>
        public PlayerRecord FindByName(string name)
        {
            foreach (PlayerRecord p in backend.Players)
            {
                if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return p;
                }
            }
            return null;
        }

        private static bool IsAddressAllowed(string remoteAddress, string whitelist)
        {
            // An empty whitelist denies every address. Entries may be separated by commas,
            // semicolons, spaces, tabs or line breaks.
            if (string.IsNullOrWhiteSpace(whitelist)) return false;
            string normalizedRemote = NormalizeAddress(remoteAddress);
            if (string.IsNullOrEmpty(normalizedRemote)) return false;
            string[] entries = whitelist.Split(new[] { ',', ';', ' ', '\t', '\r', '\n' },
                StringSplitOptions.RemoveEmptyEntries);
            foreach (string entry in entries)
            {
                if (string.Equals(NormalizeAddress(entry), normalizedRemote, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Strips an IPv4-mapped IPv6 prefix and a "%" zone suffix, so the same host compares equal
        /// in either form. For example, "::ffff:" followed by IPv4 text reduces to that IPv4 text.
        /// </summary>
        private static string NormalizeAddress(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            value = value.Trim();
            if (value.StartsWith("::ffff:", StringComparison.OrdinalIgnoreCase))
            {
                value = value.Substring("::ffff:".Length);
            }
            int scope = value.IndexOf('%');
            if (scope >= 0) value = value.Substring(0, scope);
            return value;
        }

        public PlayerRecord CreateRecord(string requestedName)
        {
            // The loop continues until the backend has no record under the id, so an allocator
            // lagging behind the stored data skips taken ids instead of overwriting them.
            int id = meta.AllocateId();
            while (Get(id) != null)
            {
                id = meta.AllocateId();
            }

            // The plain token is kept only in lastIssuedToken; the record carries its hash. The
            // spawn position comes from GameWorld.FindSafeSpawn.
            string plainToken = Identity.NewToken();
            PlayerRecord record = new PlayerRecord
            {
                Id = id,
                Name = MakeUniqueName(Identity.SanitizeName(requestedName), id),
                TokenHash = Identity.HashToken(plainToken),
                Role = PlayerRole.Player,
                Position = GameWorld.FindSafeSpawn(),
                Yaw = 0f,
                Pitch = 0f,
                CreatedAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                LastSeen = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
            };
            // The record is saved immediately, so callers that add fields afterwards, such as
            // email or password, must upsert it again.
            backend.UpsertPlayer(record);

            lastIssuedToken = plainToken;
            lastIssuedPlayerId = id;
            return record;
        }

        /// <summary>
        /// Hands out the plain token once, and only to the id of the last created record. Any other
        /// id, or a second call for the same id, gets an empty string because the slot is cleared.
        /// </summary>
        public string TakeIssuedToken(int playerId)
        {
            if (playerId != lastIssuedPlayerId)
            {
                return string.Empty;
            }
            string t = lastIssuedToken;
            lastIssuedToken = null;
            lastIssuedPlayerId = 0;
            return t;
        }

        public void MarkOffline(int playerId)
        {
            if (playerId > 0)
            {
                online.Remove(playerId);
            }
        }

        public void MarkOnline(int playerId)
        {
            if (playerId > 0)
            {
                online.Add(playerId);
            }
        }

        /// <summary>
        /// Returns false only when no record exists; otherwise the new role is saved at once.
        /// </summary>
        public bool TrySetRole(int playerId, PlayerRole role)
        {
            PlayerRecord record = Get(playerId);
            if (record == null)
            {
                return false;
            }
            record.Role = role;
            backend.UpsertPlayer(record);
            return true;
        }

        public bool TryBan(int playerId, TimeSpan duration, string reason, out PlayerRecord banned)
        {
            banned = Get(playerId);
            if (banned == null)
            {
                return false;
            }
            banned.Banned = true;
            // BanUntil is stored in round-trip "o" form, which IsBanned parses back. A one-hour
            // duration gives a time one hour after now, while a zero or negative duration gives a
            // time not in the future, so IsBanned already reports false.
            banned.BanUntil = DateTime.UtcNow.Add(duration).ToString("o", CultureInfo.InvariantCulture);
            banned.BanReason = string.IsNullOrWhiteSpace(reason) ? "без причины" : reason;
            backend.UpsertPlayer(banned);
            return true;
        }

        public bool TryUnban(int playerId)
        {
            PlayerRecord record = Get(playerId);
            if (record == null)
            {
                return false;
            }
            record.Banned = false;
            record.BanUntil = string.Empty;
            record.BanReason = string.Empty;
            backend.UpsertPlayer(record);
            return true;
        }

        public static bool IsBanned(PlayerRecord record, out string reason)
        {
            // The reason is filled even when the player is not banned. A ban with an empty
            // BanUntil is permanent, and an unparseable BanUntil also counts as banned. Otherwise
            // the ban holds until the stored time passes UtcNow. The method changes nothing, so
            // callers clear the expired flag themselves.
            reason = record != null ? record.BanReason ?? string.Empty : string.Empty;
            if (record == null || !record.Banned)
            {
                return false;
            }
            DateTime until;
            if (string.IsNullOrEmpty(record.BanUntil))
            {
                return true;
            }
            return !DateTime.TryParse(record.BanUntil, CultureInfo.InvariantCulture,
                       DateTimeStyles.RoundtripKind, out until) || until > DateTime.UtcNow;
        }

        public void Save(PlayerRecord record)
        {
            if (record != null)
            {
                backend.UpsertPlayer(record);
            }
        }

        public void SaveAll()
        {
            // Every record is re-upserted before the backend is flushed.
            foreach (PlayerRecord p in backend.Players)
            {
                backend.UpsertPlayer(p);
            }
            backend.Flush(false);
        }

        private string MakeUniqueName(string name, int ownerId)
        {
            // Only other players' names count as a clash, compared case-insensitively.
            bool clash = false;
            foreach (PlayerRecord p in backend.Players)
            {
                if (p.Id != ownerId && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    clash = true;
                    break;
                }
            }
            if (!clash)
            {
                return name;
            }
            // Suffixes run from 2 to 99. Example: with "Ivan" and "Ivan 2" taken, the result is
            // "Ivan 3". If all 98 are taken, the owner id is appended after a hyphen, giving
            // "Ivan-42" for id 42.
            for (int n = 2; n < 100; n++)
            {
                string candidate = name + " " + n;
                bool taken = false;
                foreach (PlayerRecord p in backend.Players)
                {
                    if (p.Id != ownerId && string.Equals(p.Name, candidate, StringComparison.OrdinalIgnoreCase))
                    {
                        taken = true;
                        break;
                    }
                }
                if (!taken)
                {
                    return candidate;
                }
            }
            return name + "-" + ownerId;
        }

        private static AuthResult Fail(string error)
        {
            return new AuthResult { Success = false, Error = error };
        }
    }
}
