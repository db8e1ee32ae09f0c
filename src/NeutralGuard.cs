/*
 * Keeps player-caused harm away from neutral creatures in Valheim, and shows its settings in one
 * of five languages. Awake binds the settings into static ConfigEntry fields, so static code can
 * read them without a plugin instance. It then applies Harmony patches and starts two coroutines:
 * one re-reads the game language for the settings labels, and the other polls for an
 * emergency-recall Trigger method to patch by hand. NeutralGuardRules.ShouldProtect decides from
 * the configuration, the attacker and the target whether a creature is protected.
 * OwnerFieldAccessor reads the private m_owner fields of Projectile and Aoe through reflection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace VellaRa
{
    /// <summary>
    /// BepInEx loads the class through this attribute. PluginGuid is also the Harmony id, so
    /// OnDestroy can remove every patch made by this plugin in one call.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class VellaRaPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.brinolix.neutralguard";
        public const string PluginName = "Brinolix's Neutral Guard";
        public const string PluginVersion = "0.0.1";

        /// <summary>
        /// Stores the literal list labels, such as "自動" or "English". RefreshLanguageCache compares
        /// against these exact strings, so changing a label here also changes which language it
        /// selects.
        /// </summary>
        internal static ConfigEntry<string> DisplayLanguage;
        /// <summary>
        /// Master switch. ShouldProtect and IsFullDamageProtectionEnabled both treat an unbound
        /// (null) entry the same as off.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> ProtectAoeAndChain;
        internal static ConfigEntry<bool> BlockAllNeutralDamage;
        internal static ConfigEntry<bool> ProtectProjectileExplosions;
        internal static ConfigEntry<bool> ProtectTamedCreatures;
        internal static ConfigEntry<bool> EnableDebugLogs;
        /// <summary>
        /// Stays null until Awake runs, which is why the logging sites below check it before use.
        /// </summary>
        internal static ManualLogSource ModLog;

        private Harmony _harmony;

        /// <summary>
        /// Two-letter code read by ConfigText. It starts as "en", and any code ConfigText does not
        /// recognise falls back to English.
        /// </summary>
        private static string CachedLanguage = "en";
        /// <summary>
        /// When false, the next GetLanguageCode call re-reads the language first. SettingChanged
        /// and RefreshConfigManagerLocalizationNow clear it.
        /// </summary>
        private static bool LanguageCacheInitialized;
        /// <summary>
        /// Set only when Harmony.Patch throws for the recall guard. It stops the polling coroutine
        /// so a failing patch is not retried every 0.25 seconds.
        /// </summary>
        private bool _pocketRecallPatchFailureLogged;
        /// <summary>
        /// A 0/1 flag swapped with Interlocked, so only the first message passed to
        /// LogGuardErrorOnce is written, across all callers and threads.
        /// </summary>
        private static int _guardErrorLogged;

        /// <summary>
        /// The order matters: the logger and _config come first, then the language setting and
        /// cache, then the localized entries, then patching and the coroutines.
        /// </summary>
        private void Awake()
        {
            ModLog = Logger;
            // Must run before any BindLocalized call, because BindLocalized binds through the
            // static _config and would get a null ConfigFile otherwise.
            _config = Config;

            // Bound directly rather than through BindLocalized, so it is not in
            // LocalizedConfigEntries. ApplyConfigManagerLocalization relabels it in its own second
            // loop.
            DisplayLanguage = Config.Bind(
                "UI",
                "Display Language",
                "自動",
                new ConfigDescription(
                    "表示言語を選択します。「自動」ではValheimの設定言語を読み取ります。",
                    new AcceptableValueList<string>("自動", "日本語", "English", "Deutsch", "Français", "한국어"),
                    new ConfigurationManagerAttributes
                    {
                        Category = "全般",
                        DispName = "表示言語",
                        DefaultValue = "自動",
                        Description = "表示言語を選択します。「自動」ではValheimの設定言語を読み取ります。"
                    }));
            // Switching the display language re-reads the cache and rewrites the labels of every
            // entry at once, without a restart.
            DisplayLanguage.SettingChanged += delegate
            {
                LanguageCacheInitialized = false;
                RefreshLanguageCache();
                ApplyConfigManagerLocalization();
            };
            // Runs before any BindLocalized call so their first labels come from ConfigText in the
            // chosen language. On "自動" this may read the game language or fall back to English.
            RefreshLanguageCache();

            // The section and key strings are fixed English, so the config file keys stay the same
            // whatever language is shown. Only the UI attributes follow the language.
            Enabled = BindLocalized(
                "General",
                "Enabled",
                true,
                new LocalizedText("全般", "General", "Allgemein", "Général", "일반"),
                new LocalizedText("保護機能を有効化", "Enable Protections", "Schutz aktivieren", "Activer les protections", "보호 기능 활성화"),
                new LocalizedText(
                    "Neutral Guardの保護機能全体を有効にします。",
                    "Enables or disables all Neutral Guard protection features.",
                    "Aktiviert oder deaktiviert alle Schutzfunktionen von Neutral Guard.",
                    "Active ou désactive toutes les protections de Neutral Guard.",
                    "Neutral Guard의 모든 보호 기능을 활성화하거나 비활성화합니다."));

            ProtectAoeAndChain = BindLocalized(
                "Protection",
                "ProtectAoeAndChain",
                true,
                new LocalizedText("保護", "Protection", "Schutz", "Protection", "보호"),
                new LocalizedText(
                    "範囲攻撃・連鎖攻撃から中立生物を保護",
                    "Protect Neutrals from AOE and Chain Attacks",
                    "Neutrale Kreaturen vor Flächen- und Kettenangriffen schützen",
                    "Protéger les créatures neutres des attaques de zone et en chaîne",
                    "범위 및 연쇄 공격으로부터 중립 생물 보호"),
                new LocalizedText(
                    "プレイヤー由来の範囲攻撃・連鎖攻撃の対象から、中立で敵対化可能な生物を除外します。通常の近接攻撃や投射物の直撃ダメージは防ぎません。",
                    "Excludes neutral, aggravatable creatures from player-owned AOE and chain-attack targeting. Does not block ordinary melee damage or direct projectile hits.",
                    "Schließt neutrale, reizbare Kreaturen aus Flächen- und Kettenangriffen des Spielers aus. Verhindert weder normalen Nahkampfschaden noch direkte Projektiltreffer.",
                    "Exclut des attaques de zone et en chaîne du joueur les créatures neutres pouvant être provoquées. Ne bloque pas les dégâts des attaques de mêlée normales ni les impacts directs de projectiles.",
                    "플레이어가 발생시킨 범위 및 연쇄 공격의 대상에서 중립적이며 적대화될 수 있는 생물을 제외합니다. 일반 근접 공격 피해나 투사체 직접 타격은 막지 않습니다."));

            // Off by default. Readers go through IsFullDamageProtectionEnabled, which also
            // requires Enabled.
            BlockAllNeutralDamage = BindLocalized(
                "Protection",
                "BlockAllNeutralDamage",
                false,
                new LocalizedText("保護", "Protection", "Schutz", "Protection", "보호"),
                new LocalizedText(
                    "中立生物への全ダメージを無効化",
                    "Block All Damage to Neutral Creatures",
                    "Jeglichen Schaden an neutralen Kreaturen blockieren",
                    "Bloquer tous les dégâts aux créatures neutres",
                    "중립 생물에 대한 모든 피해 차단"),
                new LocalizedText(
                    "ONにすると、通常の近接物理攻撃・投射物の直撃・範囲攻撃・爆発などを含む、プレイヤー由来のダメージを中立生物に一切与えません。被弾通知による警戒・敵対化に加え、Pocket Dvergrが所有者自身をAIの攻撃対象に設定する処理も抑止します。敵対中または敵対陣営の生物には適用しません。攻撃音や視認など、被弾以外を原因とする反応は対象外です。テイム済み生物は「テイム済み生物も保護」の設定に従います。",
                    "When enabled, blocks all player-caused damage to neutral creatures, including ordinary physical melee hits, direct projectile hits, AOE attacks, and explosions. It also suppresses hit-triggered alerting/hostility and prevents Pocket Dvergr companions from selecting their own owner as an AI target. Reactions caused by attack noise or sight are not covered. Hostile creatures and enemy factions are unaffected. Tamed creatures follow the Protect Tamed Creatures setting.",
                    "Wenn aktiviert, blockiert diese Option sämtlichen vom Spieler verursachten Schaden an neutralen Kreaturen, einschließlich normaler physischer Nahkampftreffer, direkter Projektiltreffer, Flächenangriffe und Explosionen. Außerdem unterdrückt sie trefferbedingte Alarmierung/Feindseligkeit und verhindert, dass Pocket-Dvergr-Begleiter ihren eigenen Besitzer als KI-Ziel auswählen. Reaktionen auf Angriffslärm oder Sichtkontakt sind nicht abgedeckt. Feindliche Kreaturen und feindliche Fraktionen sind nicht betroffen. Gezähmte Kreaturen richten sich nach der Einstellung zum Schutz gezähmter Kreaturen.",
                    "Activée, cette option bloque tous les dégâts infligés par le joueur aux créatures neutres, y compris les coups physiques de mêlée, les impacts directs de projectiles, les attaques de zone et les explosions. Elle supprime également l'alerte/l'hostilité déclenchée par les coups et empêche les compagnons Pocket Dvergr de choisir leur propre propriétaire comme cible de l'IA. Les réactions causées par le bruit d'une attaque ou par la vue ne sont pas couvertes. Les créatures hostiles et les factions ennemies ne sont pas concernées. Les créatures apprivoisées suivent le réglage de protection correspondant.",
                    "활성화하면 일반 물리 근접 공격, 투사체 직접 타격, 범위 공격 및 폭발을 포함하여 플레이어가 중립 생물에게 주는 모든 피해를 차단합니다. 피격으로 발생하는 경계 및 적대화뿐 아니라 Pocket Dvergr 동료가 자신의 주인을 AI 공격 대상으로 선택하는 것도 막습니다. 공격 소리나 시야로 인한 반응은 대상이 아닙니다. 이미 적대적인 생물과 적대 진영에는 적용되지 않습니다. 길들인 생물은 길들인 생물 보호 설정을 따릅니다."));

            ProtectProjectileExplosions = BindLocalized(
                "Protection",
                "ProtectProjectileExplosions",
                true,
                new LocalizedText("保護", "Protection", "Schutz", "Protection", "보호"),
                new LocalizedText(
                    "投射物の爆発から中立生物を保護",
                    "Protect Neutrals from Projectile Explosions",
                    "Neutrale Kreaturen vor Projektil-Explosionen schützen",
                    "Protéger les créatures neutres des explosions de projectiles",
                    "투사체 폭발로부터 중립 생물 보호"),
                new LocalizedText(
                    "プレイヤーが発射した投射物の爆発範囲から、敵対していない敵対化可能な生物を除外します。「範囲攻撃・連鎖攻撃から中立生物を保護」とは別に切り替えられます。",
                    "Excludes non-hostile, aggravatable creatures from the explosion area of player-fired projectiles. This option is independent of the AOE and chain-attack protection setting.",
                    "Schließt nicht feindliche, reizbare Kreaturen aus dem Explosionsbereich von Projektilen des Spielers aus. Diese Option ist unabhängig vom Schutz vor Flächen- und Kettenangriffen.",
                    "Exclut les créatures non hostiles pouvant être provoquées de la zone d'explosion des projectiles tirés par le joueur. Cette option est indépendante de la protection contre les attaques de zone et en chaîne.",
                    "플레이어가 발사한 투사체의 폭발 범위에서 비적대적이며 적대화될 수 있는 생물을 제외합니다. 범위 및 연쇄 공격 보호 설정과 별도로 작동합니다."));

            // ShouldProtect reads this flag before it looks at aggravation or faction, so it alone
            // decides the case of tamed targets.
            ProtectTamedCreatures = BindLocalized(
                "Protection",
                "ProtectTamedCreatures",
                true,
                new LocalizedText("保護", "Protection", "Schutz", "Protection", "보호"),
                new LocalizedText(
                    "テイム済み生物も保護",
                    "Also Protect Tamed Creatures",
                    "Gezähmte Kreaturen ebenfalls schützen",
                    "Protéger également les créatures apprivoisées",
                    "길들인 생물도 보호"),
                new LocalizedText(
                    "ONにすると、テイム済み生物も範囲攻撃・連鎖攻撃・投射物の爆発、および「中立生物への全ダメージを無効化」の保護対象にします。",
                    "When enabled, tamed creatures are also protected from AOE and chain attacks, projectile explosions, and the Block All Damage to Neutral Creatures option.",
                    "Wenn aktiviert, werden gezähmte Kreaturen ebenfalls vor Flächen- und Kettenangriffen, Projektil-Explosionen sowie vor der Option zum Blockieren sämtlichen Schadens an neutralen Kreaturen geschützt.",
                    "Activée, cette option protège également les créatures apprivoisées des attaques de zone et en chaîne, des explosions de projectiles et du blocage de tous les dégâts aux créatures neutres.",
                    "활성화하면 길들인 생물도 범위 및 연쇄 공격, 투사체 폭발과 중립 생물에 대한 모든 피해 차단 기능의 보호 대상이 됩니다."));

            EnableDebugLogs = BindLocalized(
                "Diagnostics",
                "EnableDebugLogs",
                true,
                new LocalizedText("診断", "Diagnostics", "Diagnose", "Diagnostic", "진단"),
                new LocalizedText("診断ログを出力", "Enable Diagnostic Logs", "Diagnoseprotokoll aktivieren", "Activer les journaux de diagnostic", "진단 로그 활성화"),
                new LocalizedText(
                    "攻撃対象の判定とダメージ遮断について、保護または許可した結果をログに出力します。同じ経路・対象のログは3秒間隔に制限されます。",
                    "Logs whether attack targets and damage events are blocked or allowed. Repeated messages for the same route and target are limited to one every 3 seconds.",
                    "Protokolliert, ob Angriffsziele und Schadensereignisse blockiert oder zugelassen werden. Wiederholte Meldungen für denselben Pfad und dasselbe Ziel werden auf eine Meldung alle 3 Sekunden begrenzt.",
                    "Indique dans les journaux si les cibles d'attaque et les événements de dégâts sont bloqués ou autorisés. Les messages répétés pour une même route et une même cible sont limités à un toutes les 3 secondes.",
                    "공격 대상 및 피해 이벤트가 차단되거나 허용되었는지 로그에 기록합니다. 동일한 경로와 대상에 대한 반복 로그는 3초에 한 번으로 제한됩니다."));

            // Repeated now that every localized entry is registered.
            // ApplyConfigManagerLocalization walks only LocalizedConfigEntries, so earlier calls
            // could not reach entries bound after them.
            RefreshLanguageCache();
            ApplyConfigManagerLocalization();
            // Reports at startup when either m_owner field could not be resolved. Owner reads
            // through that field then always return null.
            OwnerFieldAccessor.LogFieldAvailability(Logger);

            _harmony = new Harmony(PluginGuid);
            // Applies every [HarmonyPatch] class in this assembly, including the SetLanguage
            // postfix at the end of the file. The recall guard is patched separately in
            // TryInstallPocketDvergrEmergencyRecallGuard, once its target type can be found.
            _harmony.PatchAll(Assembly.GetExecutingAssembly());
            // The game may not have settled its language during Awake, so the coroutine re-reads
            // it twice after short delays.
            StartCoroutine(RefreshLanguageAfterStartup());
            StartCoroutine(InstallPocketDvergrEmergencyRecallGuard());
            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded.");
            Logger.LogInfo("Installed patches: Character.Damage, Character.RPC_Damage, MonsterAI.OnDamaged, Pocket Dvergr owner-target guards (MonsterAI.SetTarget / BaseAI.GetTargetCreature), Aoe.ShouldHit, Projectile.DoAOE scope, Projectile.IsValidTarget.");
            Logger.LogInfo("Pocket Dvergr friendly-fire emergency recall guard: runtime installation pending.");
            Logger.LogInfo("Pocket Dvergr AI guard target methods resolved: SetTarget=" + NeutralGuardPocketCompanionSetTargetPatch.ResolvedTargetMethodCount() + "; GetTargetCreature=" + NeutralGuardPocketCompanionGetTargetPatch.ResolvedTargetMethodCount() + ". Companion ownership is resolved at runtime without a Pocket Dvergr dependency.");
            Logger.LogInfo("Diagnostics: " + (EnableDebugLogs.Value ? "ON" : "OFF") + "; candidate decisions are rate-limited to one line per route/target every 3 seconds.");
            Logger.LogInfo("BlockAllNeutralDamage=" + BlockAllNeutralDamage.Value + "; AOE/chain and projectile-area target filters remain independently configurable.");
            // GetLanguageCode here reports the language read at startup, before the delayed
            // refreshes run.
            Logger.LogInfo("Config Manager localization: " + GetLanguageCode() + " (Auto follows Valheim language; Japanese, English, German, French, Korean are supported).");
        }

        /// <summary>
        /// Polls up to 120 times, 0.25 seconds apart in real time, which is the 30 seconds the
        /// warning mentions. It stops early on success or after a logged patch failure.
        /// WaitForSecondsRealtime ignores Time.timeScale, so a paused game does not stretch the
        /// wait.
        /// </summary>
        private IEnumerator InstallPocketDvergrEmergencyRecallGuard()
        {
            const int maximumAttempts = 120;
            for (int attempt = 0; attempt < maximumAttempts; attempt++)
            {
                // The failure flag counts as a reason to stop, because retrying a Patch call that
                // threw would only repeat the error.
                if (TryInstallPocketDvergrEmergencyRecallGuard() || _pocketRecallPatchFailureLogged)
                {
                    yield break;
                }
                yield return new WaitForSecondsRealtime(0.25f);
            }

            // Reached only when the target method was never found. The warning notes that the
            // other protections remain in place.
            if (ModLog != null)
            {
                ModLog.LogWarning("Pocket Dvergr EmergencyRecall.Trigger was not found after 30 seconds. Friendly-fire recall suppression is unavailable; other Neutral Guard protections remain active.");
            }
        }

        /// <summary>
        /// Returns false quietly while the type or method is not yet loadable, so the caller can
        /// try again. Returns true once patched. Returns false and sets the failure flag if
        /// patching throws.
        /// </summary>
        private bool TryInstallPocketDvergrEmergencyRecallGuard()
        {
            if (_harmony == null) return false;

            // Both the namespaced and the global type name are looked up by string, so this
            // assembly needs no compile-time reference to the type.
            Type recallType = AccessTools.TypeByName("SakeysPocketDverger.PocketDvergerEmergencyRecall")
                            ?? AccessTools.TypeByName("PocketDvergerEmergencyRecall");
            if (recallType == null) return false;

            // Only an overload taking exactly (Player, string) matches; other overloads are not
            // patched.
            MethodInfo triggerMethod = AccessTools.Method(recallType, "Trigger", new Type[] { typeof(Player), typeof(string) });
            if (triggerMethod == null) return false;

            try
            {
                MethodInfo prefix = AccessTools.Method(typeof(NeutralGuardPocketDvergerEmergencyRecallPatch), "Prefix");
                // Throwing sends a missing prefix into the catch below, which sets the failure
                // flag and ends the polling.
                if (prefix == null) throw new MissingMethodException("NeutralGuardPocketDvergerEmergencyRecallPatch.Prefix");

                // Patched under the same Harmony id, so UnpatchAll in OnDestroy also removes this
                // runtime prefix.
                _harmony.Patch(triggerMethod, prefix: new HarmonyMethod(prefix));
                if (ModLog != null)
                {
                    ModLog.LogInfo("Installed Pocket Dvergr EmergencyRecall.Trigger guard. Suppression scope: reason='friendly fire' while BlockAllNeutralDamage is enabled.");
                }
                return true;
            }
            catch (Exception error)
            {
                _pocketRecallPatchFailureLogged = true;
                if (ModLog != null) ModLog.LogError("Failed to install Pocket Dvergr EmergencyRecall.Trigger guard: " + error);
                return false;
            }
        }


        /// <summary>
        /// Interlocked.Exchange returns the previous value, so only the first caller sees 0 and
        /// logs. Later calls are dropped even when their message differs.
        /// </summary>
        internal static void LogGuardErrorOnce(string message)
        {
            if (Interlocked.Exchange(ref _guardErrorLogged, 1) == 0 && ModLog != null)
            {
                ModLog.LogError(message);
            }
        }

        /// <summary>
        /// The null checks let patch code call this before Awake has bound the entries, in which
        /// case it returns false.
        /// </summary>
        internal static bool IsFullDamageProtectionEnabled()
        {
            return Enabled != null
                && Enabled.Value
                && BlockAllNeutralDamage != null
                && BlockAllNeutralDamage.Value;
        }

        /// <summary>
        /// Builds the ConfigurationManagerAttributes in the current language and binds the entry.
        /// The Japanese description text becomes the file description. Each call also records the
        /// entry with its three texts, so ApplyConfigManagerLocalization can relabel it later.
        /// </summary>
        private static ConfigEntry<T> BindLocalized<T>(
            string section,
            string key,
            T defaultValue,
            LocalizedText category,
            LocalizedText displayName,
            LocalizedText description)
        {
            ConfigurationManagerAttributes attributes = new ConfigurationManagerAttributes
            {
                Category = ConfigText(category),
                DispName = ConfigText(displayName),
                DefaultValue = defaultValue,
                Description = ConfigText(description)
            };

            // The attributes object passed here is the same object ApplyConfigManagerLocalization
            // later finds in Description.Tags and edits in place.
            ConfigEntry<T> entry = _config.Bind(
                section,
                key,
                defaultValue,
                new ConfigDescription(description.Japanese, null, attributes));

            LocalizedConfigEntries.Add(new LocalizedConfigMetadata
            {
                Entry = entry,
                Category = category,
                DisplayName = displayName,
                Description = description
            });

            return entry;
        }

        /// <summary>
        /// Appended to only by BindLocalized, in binding order.
        /// </summary>
        private readonly static List<LocalizedConfigMetadata> LocalizedConfigEntries = new List<LocalizedConfigMetadata>();

        // Static copy of Config for the static BindLocalized.
        private static ConfigFile _config;

        /// <summary>
        /// Refreshes lazily when the cache has been cleared, so callers never see an out-of-date
        /// code after a language change.
        /// </summary>
        private static string GetLanguageCode()
        {
            if (!LanguageCacheInitialized) RefreshLanguageCache();
            return CachedLanguage;
        }

        /// <summary>
        /// Picks one field of the text by code. For example, a CachedLanguage of "de" returns
        /// German, while "en" or any unknown code returns English. A null text gives an empty
        /// string.
        /// </summary>
        private static string ConfigText(LocalizedText text)
        {
            if (text == null) return string.Empty;
            switch (GetLanguageCode())
            {
                case "ja": return text.Japanese;
                case "de": return text.German;
                case "fr": return text.French;
                case "ko": return text.Korean;
                default: return text.English;
            }
        }

        /// <summary>
        /// The constructor takes its texts in the order Japanese, English, German, French, Korean.
        /// Swapping arguments at a call site would show text in the wrong language.
        /// </summary>
        private sealed class LocalizedText
        {
            internal readonly string Japanese;
            internal readonly string English;
            internal readonly string German;
            internal readonly string French;
            internal readonly string Korean;

            internal LocalizedText(string japanese, string english, string german, string french, string korean)
            {
                Japanese = japanese;
                English = english;
                German = german;
                French = french;
                Korean = korean;
            }
        }

        /// <summary>
        /// Pairs a bound entry with the texts needed to rebuild its category, display name and
        /// description labels.
        /// </summary>
        private sealed class LocalizedConfigMetadata
        {
            internal ConfigEntryBase Entry;
            internal LocalizedText Category;
            internal LocalizedText DisplayName;
            internal LocalizedText Description;
        }

        /// <summary>
        /// An explicit choice maps straight to a code. "自動", an unbound setting or any other value
        /// reads the game language instead. That read tries Localization through reflection, then
        /// PlayerPrefs "language", then falls back to English. The flag is marked initialized on
        /// every path.
        /// </summary>
        private static void RefreshLanguageCache()
        {
            // A null setting, before binding, is handled as automatic.
            string selected = DisplayLanguage != null ? DisplayLanguage.Value : "自動";
            if (selected == "日本語") { CachedLanguage = "ja"; LanguageCacheInitialized = true; return; }
            if (selected == "English") { CachedLanguage = "en"; LanguageCacheInitialized = true; return; }
            if (selected == "Deutsch") { CachedLanguage = "de"; LanguageCacheInitialized = true; return; }
            if (selected == "Français") { CachedLanguage = "fr"; LanguageCacheInitialized = true; return; }
            if (selected == "한국어") { CachedLanguage = "ko"; LanguageCacheInitialized = true; return; }

            string valheimLanguage = null;
            try
            {
                var localizationType = AccessTools.TypeByName("Localization");
                if (localizationType != null)
                {
                    // Both a static property and a static field named "instance" are tried, public
                    // or not, because either form may hold the singleton.
                    var instanceProperty = localizationType.GetProperty("instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    object instance = instanceProperty?.GetValue(null, null);
                    if (instance == null)
                    {
                        var instanceField = localizationType.GetField("instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                        instance = instanceField?.GetValue(null);
                    }

                    MethodInfo getSelected = localizationType.GetMethod("GetSelectedLanguage", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    // The "as string" cast leaves the value null for a non-string result, which
                    // moves the lookup on to GetLanguage.
                    if (getSelected != null && instance != null) valheimLanguage = getSelected.Invoke(instance, null) as string;
                    if (string.IsNullOrEmpty(valheimLanguage))
                    {
                        MethodInfo getLanguage = localizationType.GetMethod("GetLanguage", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        if (getLanguage != null && instance != null) valheimLanguage = getLanguage.Invoke(instance, null) as string;
                    }
                }
            }
            catch (Exception error)
            {
                // Logged only at debug level. The PlayerPrefs fallback below still runs.
                if (ModLog != null) ModLog.LogDebug("Could not read the selected Valheim language through Localization: " + error.Message);
            }

            if (string.IsNullOrEmpty(valheimLanguage))
            {
                // GetString with a null default yields null when the key is absent. Exceptions are
                // swallowed so the English fallback still applies.
                try { valheimLanguage = PlayerPrefs.GetString("language", null); } catch { }
            }

            if (!string.IsNullOrEmpty(valheimLanguage))
            {
                // The first match wins, and checks run in the order Japanese, German, French,
                // Korean. Each matches the English name or a native or Japanese-script name,
                // ignoring case. For example, "German" gives "de", and "Swedish" falls through to
                // "en".
                if (valheimLanguage.IndexOf("Japanese", StringComparison.OrdinalIgnoreCase) >= 0 || valheimLanguage.IndexOf("日本語", StringComparison.OrdinalIgnoreCase) >= 0) CachedLanguage = "ja";
                else if (valheimLanguage.IndexOf("German", StringComparison.OrdinalIgnoreCase) >= 0 || valheimLanguage.IndexOf("Deutsch", StringComparison.OrdinalIgnoreCase) >= 0 || valheimLanguage.IndexOf("ドイツ", StringComparison.OrdinalIgnoreCase) >= 0) CachedLanguage = "de";
                else if (valheimLanguage.IndexOf("French", StringComparison.OrdinalIgnoreCase) >= 0 || valheimLanguage.IndexOf("Français", StringComparison.OrdinalIgnoreCase) >= 0 || valheimLanguage.IndexOf("フランス", StringComparison.OrdinalIgnoreCase) >= 0) CachedLanguage = "fr";
                else if (valheimLanguage.IndexOf("Korean", StringComparison.OrdinalIgnoreCase) >= 0 || valheimLanguage.IndexOf("한국어", StringComparison.OrdinalIgnoreCase) >= 0 || valheimLanguage.IndexOf("韓国", StringComparison.OrdinalIgnoreCase) >= 0) CachedLanguage = "ko";
                else CachedLanguage = "en";
            }
            else CachedLanguage = "en";
            LanguageCacheInitialized = true;
        }

        /// <summary>
        /// Re-reads the language 0.25 seconds and then 1.0 seconds after start, to catch a game
        /// language that is set after Awake.
        /// </summary>
        private IEnumerator RefreshLanguageAfterStartup()
        {
            yield return new WaitForSecondsRealtime(0.25f);
            RefreshLanguageCache();
            ApplyConfigManagerLocalization();
            yield return new WaitForSecondsRealtime(0.75f);
            RefreshLanguageCache();
            ApplyConfigManagerLocalization();
        }

        /// <summary>
        /// Does nothing when the user picked an explicit language, so a change of game language
        /// never overrides that choice. An unbound setting counts as automatic.
        /// </summary>
        internal static void RefreshConfigManagerLocalizationNow()
        {
            if (DisplayLanguage != null && DisplayLanguage.Value != "自動") return;
            LanguageCacheInitialized = false;
            RefreshLanguageCache();
            ApplyConfigManagerLocalization();
        }

        /// <summary>
        /// Edits the ConfigurationManagerAttributes objects already attached to each entry's
        /// description tags, so no entry needs to be bound again.
        /// </summary>
        private static void ApplyConfigManagerLocalization()
        {
            foreach (LocalizedConfigMetadata metadata in LocalizedConfigEntries)
            {
                // Entries without a description or tags have nothing to relabel and are skipped.
                if (metadata == null || metadata.Entry == null || metadata.Entry.Description == null || metadata.Entry.Description.Tags == null) continue;
                foreach (object tag in metadata.Entry.Description.Tags)
                {
                    ConfigurationManagerAttributes attributes = tag as ConfigurationManagerAttributes;
                    if (attributes == null) continue;
                    attributes.Category = ConfigText(metadata.Category);
                    attributes.DispName = ConfigText(metadata.DisplayName);
                    attributes.Description = ConfigText(metadata.Description);
                }
            }

            // The language setting is not registered through BindLocalized, so its three texts are
            // built here on each call.
            if (DisplayLanguage != null && DisplayLanguage.Description != null && DisplayLanguage.Description.Tags != null)
            {
                foreach (object tag in DisplayLanguage.Description.Tags)
                {
                    ConfigurationManagerAttributes attributes = tag as ConfigurationManagerAttributes;
                    if (attributes == null) continue;
                    attributes.Category = ConfigText(new LocalizedText("全般", "General", "Allgemein", "Général", "일반"));
                    attributes.DispName = ConfigText(new LocalizedText("表示言語", "Display Language", "Anzeigesprache", "Langue d'affichage", "표시 언어"));
                    attributes.Description = ConfigText(new LocalizedText("表示言語を選択します。「自動」ではValheimの設定言語を読み取ります。", "Select the display language. Auto follows Valheim's selected language.", "Wähle die Anzeigesprache. Automatisch wird die in Valheim ausgewählte Sprache verwendet.", "Choisissez la langue d'affichage. Le mode automatique suit la langue sélectionnée dans Valheim.", "표시 언어를 선택합니다. 자동 모드는 Valheim에서 선택한 언어를 따릅니다."));
                }
            }
        }

        /// <summary>
        /// UnpatchAll with this Harmony id removes every patch under it, including the recall prefix
        /// installed at runtime.
        /// </summary>
        private void OnDestroy()
        {
            // The null check makes a second OnDestroy harmless.
            if (_harmony != null)
            {
                _harmony.UnpatchAll(_harmony.Id);
                // With this cleared, a still-running recall coroutine gets false from
                // TryInstallPocketDvergrEmergencyRecallGuard and cannot patch again.
                _harmony = null;
            }
        }
    }

    /// <summary>
    /// Resolves the private m_owner fields once, when the type initializes. If a field is not
    /// found, every read through it returns null rather than throwing.
    /// </summary>
    internal static class OwnerFieldAccessor
    {
        private readonly static FieldInfo ProjectileOwnerField = AccessTools.Field(typeof(Projectile), "m_owner");
        private readonly static FieldInfo AoeOwnerField = AccessTools.Field(typeof(Aoe), "m_owner");
        /// <summary>
        /// One-time flag shared by both fields, so at most one read failure is logged in total.
        /// </summary>
        private static int _readFailureLogged;

        internal static Character GetProjectileOwner(Projectile instance)
        {
            return ReadCharacterField(ProjectileOwnerField, instance, "Projectile.m_owner");
        }

        internal static Character GetAoeOwner(Aoe instance)
        {
            return ReadCharacterField(AoeOwnerField, instance, "Aoe.m_owner");
        }

        internal static void LogFieldAvailability(ManualLogSource log)
        {
            if (ProjectileOwnerField == null)
            {
                log.LogError("Could not find Projectile.m_owner. Projectile protection will be inactive.");
            }

            if (AoeOwnerField == null)
            {
                log.LogError("Could not find Aoe.m_owner. AOE/chain protection will be inactive.");
            }
        }

        /// <summary>
        /// Returns null when the field is unresolved, the instance is null, the value is not a
        /// Character, or the read throws. Only the first throw is logged.
        /// </summary>
        private static Character ReadCharacterField(FieldInfo field, object instance, string fieldName)
        {
            if (field == null || instance == null) return null;

            try
            {
                return field.GetValue(instance) as Character;
            }
            catch (Exception error)
            {
                if (Interlocked.Exchange(ref _readFailureLogged, 1) == 0 && VellaRaPlugin.ModLog != null)
                {
                    VellaRaPlugin.ModLog.LogError("Failed to read " + fieldName + " through reflection; affected protection checks will be skipped. " + error);
                }
                return null;
            }
        }
    }

    /// <summary>
    /// ShouldProtect runs its checks in a fixed order, and the first one that matches decides. The
    /// out reason names the branch taken, such as "TamedCreatureProtection" or "OwnerNotPlayer".
    /// </summary>
    internal static class NeutralGuardRules
    {
        /// <summary>
        /// Example: for a player owner and an untamed target whose BaseAI is aggravatable, and
        /// which BaseAI.IsEnemy does not report as an enemy of the player, every check passes and
        /// the result is true with reason "NeutralAggravatableCreature".
        /// </summary>
        internal static bool ShouldProtect(Character owner, Character target, out string reason)
        {
            // Placeholder only; every return path below overwrites it.
            reason = "Unknown";

            if (VellaRaPlugin.Enabled == null || !VellaRaPlugin.Enabled.Value)
            {
                reason = "ProtectionDisabled";
                return false;
            }

            // Attacks with no owner, with no target, or aimed at their own owner are never
            // protected.
            if (owner == null || target == null || owner == target)
            {
                reason = "OwnerOrTargetMissingOrSame";
                return false;
            }

            // Only attacks owned by a player are filtered; creature-on-creature harm is left
            // alone.
            if (!owner.IsPlayer())
            {
                reason = "OwnerNotPlayer";
                return false;
            }

            // Players are never protected by these rules.
            if (target.IsPlayer())
            {
                reason = "PlayerTarget";
                return false;
            }

            // Tamed targets return here, before the AI and faction checks. Their protection
            // depends only on ProtectTamedCreatures, even if they are not aggravatable or are
            // enemies.
            if (target.IsTamed())
            {
                bool protectTamed = VellaRaPlugin.ProtectTamedCreatures != null
                    && VellaRaPlugin.ProtectTamedCreatures.Value;
                reason = protectTamed ? "TamedCreatureProtection" : "TamedProtectionDisabled";
                return protectTamed;
            }

            // A target without a BaseAI is not protected.
            BaseAI targetAi = target.GetBaseAI();
            if (targetAi == null)
            {
                reason = "NoBaseAI";
                return false;
            }

            // Creatures whose AI is not aggravatable are left unprotected.
            if (!targetAi.IsAggravatable())
            {
                reason = "NotAggravatable";
                return false;
            }

            // When BaseAI.IsEnemy holds between owner and target, the reason tag records it as
            // already hostile or an enemy faction, and the target is not protected.
            if (BaseAI.IsEnemy(owner, target))
            {
                reason = "AlreadyHostileOrEnemyFaction";
                return false;
            }

            reason = "NeutralAggravatableCreature";
            return true;
        }
    }

    /// <summary>
    /// PatchAll in Awake applies this attribute. The postfix runs after the game changes language,
    /// so the automatic mode follows the change without a restart.
    /// </summary>
    [HarmonyPatch(typeof(Localization), "SetLanguage")]
    internal static class NeutralGuardLocalizationLanguagePatch
    {
        [HarmonyPostfix]
        private static void Postfix(string language)
        {
            VellaRaPlugin.RefreshConfigManagerLocalizationNow();
        }
    }
}
