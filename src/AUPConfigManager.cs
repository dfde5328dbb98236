/*
 * Keeps user-presence configuration templates: it reads them from the template manager and the
 * appointment-pattern store, converts the prefixed template units into
 * AUPUserPresenceTemplateSerial objects and back, and caches the results in m_templates keyed by
 * template guid. Saving, duplicating and deleting go through SaveTemplate and DeleteTemplate,
 * which write the store first and then replace or drop the cache entry, and every cache access
 * happens under lock(m_templates). Event handlers for branch template changes, graph app changes
 * and moved users push templates to users' AUPUserPresence objects through HandleChangedTemplate
 * and announce changed users with FireOnConfigChanged. Moved users are collected in m_users and
 * handled in one batch by a single-shot timer that each new move restarts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Timers;
using CALBEREL.Atlas.Data;
using CALBEREL.Atlas.EfDataModel;
using CALBEREL.Atlas.GraphAppPool;
using CALBEREL.Atlas.Loader;
using CALBEREL.Atlas.Resource;
using CALBEREL.Atlas.Security;
using CALBEREL.Atlas.Template;
using CALBEREL.Atlas.User;
using CALBEREL.Atlas.User.Language;
using CALBEREL.Atlas.UserPresence.CalendarSync;
using CALBEREL.Atlas.Visualization;

namespace CALBEREL.Atlas.UserPresence
{
	public class AUPConfigManager : IAUPConfigManager
	{
		/// <summary>
		/// The only instance; the constructor is private, so the event subscriptions and the timer
		/// exist once for the whole process.
		/// </summary>
		internal static readonly AUPConfigManager Instance = new AUPConfigManager();
		/// <summary>
		/// Single-shot 10 second timer that runs the batched template apply for moved users;
		/// HandleOnUserTemplateChanged restarts it and m_timer_Elapsed does the work.
		/// </summary>
		private readonly Timer m_timer;
		/// <summary>
		/// Cache of loaded and saved templates keyed by template guid. All reads and writes lock
		/// this dictionary, and callers that may change a template get a Clone so the cached object
		/// stays as stored.
		/// </summary>
		private readonly Dictionary<ATGuid, AUPUserPresenceTemplateSerial> m_templates = new Dictionary<ATGuid, AUPUserPresenceTemplateSerial>();
		/// <summary>
		/// Separate lock for the lazily built fallback template, so building it never waits on the
		/// template cache.
		/// </summary>
		private readonly object m_fallbackTemplateLock = new object();
		private AUPUserPresenceTemplateSerial m_fallbackTemplate = null;
		private IATUserManager m_userManager = null;
		private static IATWorkstationManager s_workstationManager = null;
		/// <summary>
		/// Set of users moved since the last timer run; only the keys matter and the values are
		/// stored as null, so moving the same user twice adds one entry. Its SyncRoot also guards
		/// the timer restart.
		/// </summary>
		private readonly Hashtable m_users = Hashtable.Synchronized(new Hashtable());
		/// <summary>
		/// Filled lazily from the presence service's default language while still empty, or set by
		/// SetDefaultLanguage.
		/// </summary>
		private string m_defaultLanguage = string.Empty;

		private AUPConfigManager()
		{
			// AutoReset is false, so the timer fires once per Start; HandleOnUserTemplateChanged
			// restarts it on every move.
			m_timer = new Timer(10000);
			m_timer.Elapsed += m_timer_Elapsed;
			m_timer.AutoReset = false;

			// A subscription is made only when the loader returns an object of the needed
			// interface; an exception stops the remaining subscriptions and is logged, and the
			// instance stays usable without them.
			try
			{
				//Event registration
				IATBranchManager branchManager = ATLoaderServices.GetObject(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameUserManager) as IATBranchManager;
				if(branchManager != null)
				{
					branchManager.OnTemplateChanged += HandleOnTemplateChanged;
				}

				IATUserManager userManager = ATLoaderServices.GetObject(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameUserManager) as IATUserManager;
				if(userManager != null)
				{
					userManager.OnUserTemplateChanged += HandleOnUserTemplateChanged;
				}

				IGraphAppPool graphAppPool = ATLoaderServices.GetObject(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameGraphAppPool) as IGraphAppPool;
				if(graphAppPool != null)
				{
					graphAppPool.AppChanged += OnAppChanged;
				}
			}
			catch(Exception e)
			{
				Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPConfigManager.OnTemplateChanged", e);
			}
		}

		/// <summary>
		/// Reacts to a branch template change for the Presence function; any other Function value
		/// is ignored, and every failure, including the argument checks below, is logged as a
		/// warning instead of reaching the sender.
		/// </summary>
		private void HandleOnTemplateChanged(object a_sender, ATOnTemplateChangedEventArgs a_args)
		{
			try
			{
				IATUserManager userManager = a_sender as IATUserManager;
				if(userManager == null)
				{
					throw new ArgumentNullException("a_sender");
				}

				if(a_args == null)
				{
					throw new ArgumentNullException("a_args");
				}

				List<ATGuid> res;
				switch(a_args.Function)
				{
				case "Presence":
					// Users of the affected config groups, as resolved by the sender.
					res = userManager.UserGetByConfigGroup(a_args.ConfigGroups);
					// A non-empty template guid means the groups got a template, which is applied
					// without forcing; an empty guid means the template was removed, and each
					// user's presence is disabled and deactivated instead.
					if(!a_args.TemplateGuid.IsEmptyGuid)
					{
						AUPUserPresenceTemplateSerial template = null;
						lock(m_templates)
						{
							AUPUserPresenceTemplateSerial matched;
							if(m_templates.TryGetValue(a_args.TemplateGuid, out matched))
							{
								// The users get a clone that still carries the cached reset flags;
								// the flags are then cleared on the cached object so they are
								// handed out once. If the template is not cached, null is passed
								// together with the guid.
								template = matched.Clone();
								matched.ResetFlags = AUPTemplateResetFlags.None;
							}
						}
						ApplyTemplateToUsers(new ATGuidCollection(res), a_args.TemplateGuid, template, false);
					}
					else
					{
						foreach(ATGuid userGuid in res)
						{
							AUPUserPresence userPresence = IntUserPresenceServices.Instance.GetUserPresence(userGuid) as AUPUserPresence;
							if(userPresence != null)
							{
								// Disabled is OR-ed into the existing policy, so the other policy
								// bits are kept.
								userPresence.Policy |= AUPPolicy.Disabled;
								userPresence.DeactivateUserPresence();
							}
						}
					}
					break;
				}
			}
			catch(Exception e)
			{
				Log.Module.LOG_WARNING("AUPConfigManager.HandleOnTemplateChanged", e);
			}
		}

		/// <summary>
		/// Only the UserMoved action is handled: the user is queued, and the batch apply waits
		/// until no move has arrived for 10 seconds.
		/// </summary>
		private void HandleOnUserTemplateChanged(object a_sender, ATOnUserTemplateChangedEventArgs a_args)
		{
			try
			{
				if(!(a_sender is IATUserManager))
				{
					throw new ArgumentNullException("a_sender");
				}

				if(a_args == null)
				{
					throw new ArgumentNullException("a_args");
				}

				if(a_args.User == ATGuid.Empty)
				{
					throw new ArgumentException("a_args.User");
				}

				switch(a_args.Action)
				{
				case ATOnUserTemplateChangedEventArgs.EnAction.UserMoved:
					Log.Module.LOG_DEBUG("CALBEREL.Atlas.UserPresence.AUPConfigManager.HandleOnUserTemplateChanged", "UserMoved");
					// Queueing and restarting under the same lock keeps a move from slipping
					// between the timer's snapshot and its clear of m_users. Example: moves at 0
					// s, 4 s and 7 s restart the timer each time, so a single run at about 17 s
					// handles all three users.
					lock(m_users.SyncRoot)
					{
						m_users[a_args.User] = null;
						m_timer.Stop();
						m_timer.Start();
					}
					break;
				}
			}
			catch(Exception e)
			{
				Log.Module.LOG_WARNING("AUPConfigManager.HandleOnUserTemplateChanged", e);
			}
		}

		/// <summary>
		/// Runs as the system identity; the token pushed here is popped in finally on every path,
		/// including the early return for an unknown app.
		/// </summary>
		private void OnAppChanged(object a_sender, AppChangedEventArgs a_args)
		{
			ATAuthenticationServices.PushSystemToken();

			try
			{
				var graphAppPool = a_sender as IGraphAppPool;
				if(graphAppPool == null)
				{
					throw new ArgumentNullException(nameof(a_sender));
				}

				if(a_args == null)
				{
					throw new ArgumentNullException(nameof(a_args));
				}

				// Matches the pool's app by comparing its AppId text with the string form of the
				// event guid; SingleOrDefault throws when more than one app matches, which ends in
				// the warning log below.
				EfGraphApp graphApp = graphAppPool.GetApps().SingleOrDefault(app => app.AppId == a_args.Guid.ToString());
				if(graphApp == null)
				{
					return;
				}

				// Only an App change is handled: first the cached templates that point at this app
				// are rewritten, then users syncing locally with it get their current template
				// applied again.
				switch(a_args.Change)
				{
				case AppChangeType.App:
					Log.Module.LOG_DEBUG("CALBEREL.Atlas.UserPresence.AUPConfigManager.OnAppChanged", "Graph App Changed");
					//default config values
					lock(m_templates)
					{
						AUPUserConfig configValue = default(AUPUserConfig);
						AUPUserConfigData configMask = AUPUserConfigData.None;
						// Iterates over a copy of the values because SaveTemplate removes and
						// re-adds the cache entry, which would break enumeration of the live
						// dictionary. SaveTemplate takes the same lock again, which a C# lock
						// allows on the same thread.
						foreach(AUPUserPresenceTemplateSerial template in m_templates.Values.ToList())
						{
							template.GetUserConfig(out configValue, out configMask);
							if(configValue.GroupWareOutlook365AppId == graphApp.AppId)
							{
								// Only a template whose stored app fields differ from the pool's
								// app is rewritten and saved, so unchanged templates keep their
								// modify timestamp.
								if(configValue.GroupWareOutlook365AppName  != graphApp.Displayname ||
								   configValue.GroupWareOutlook365ClientSecret != graphApp.ClientSecret ||
								   configValue.GroupWareOutlook365Tenant != graphApp.Tenant ||
								   configValue.GroupWareOutlook365RedirectUrl != graphApp.AuthorizationRedirectUrl)
								{
									configValue.GroupWareOutlook365AppName = graphApp.Displayname;
									configValue.GroupWareOutlook365ClientSecret = "DummyClientSecret";
									configValue.GroupWareOutlook365Tenant = graphApp.Tenant;
									configValue.GroupWareOutlook365RedirectUrl = "DummyAuthorizationRedirectUrl";

									// SaveTemplate receives the cached object itself, so its
									// timestamp check compares the object with itself and passes;
									// the cache entry is then replaced by a clone.
									template.SetUserConfig(configValue, configMask);
									SaveTemplate(template);
								}
							}
						}
					}

					//users actives
					ATGuidCollection userGuidsWithLocalSync = IntUserPresenceServices.Instance.GetUsersWithLocalOffice365Sync(graphApp.AppId);
					// Users whose presence reports a change are collected so that a single
					// FireOnConfigChanged call covers them all.
					ATGuidCollection changedUsers = new ATGuidCollection();
					foreach(ATGuid userGuid in userGuidsWithLocalSync)
					{
						AUPUserPresence userPresence = IntUserPresenceServices.Instance.GetUserPresence(userGuid) as AUPUserPresence;
						if(userPresence != null)
						{
							// Re-reads each user's current template guid and hands a clone of the
							// cached template, or null when it is not cached, to the presence
							// object without forcing.
							ATGuid currentTemplateGuid = GetCurrentTemplateGuid(userGuid);
							AUPUserPresenceTemplateSerial template = null;
							lock (m_templates)
							{
								if (m_templates.TryGetValue(currentTemplateGuid, out AUPUserPresenceTemplateSerial matched))
								{
									template = matched.Clone();
								}
							}

							if(userPresence.HandleChangedTemplate(currentTemplateGuid, template, false, false))
							{
								changedUsers.Add(userGuid);
							}
						}
					}

					if(changedUsers.Count > 0)
					{
						IntUserPresenceServices.Instance.FireOnConfigChanged(changedUsers);
					}

					break;
				}
			}
			catch(Exception e)
			{
				Log.Module.LOG_WARNING("AUPConfigManager.OnAppChanged", e);
			}
			finally
			{
				ATAuthenticationServices.PopAuthenticationToken();
			}
		}

		#region IAUPConfigManager Members
		/// <summary>
		/// Empties only the cache; the next GetTemplate for each guid reloads it from the template
		/// manager and the pattern store.
		/// </summary>
		public void Reset()
		{
			lock(m_templates)
			{
				m_templates.Clear();
			}
		}

		public ATGuidCollection GetUsersWithCalendarSync()
		{
			return IntUserPresenceServices.Instance.GetUsersWithCalendarSync();
		}

		/// <summary>
		/// Resolves the owner's template of category UserPresenceCfgTemplate, where an empty owner
		/// means the calling client's user. Any failure, including a missing template manager, is
		/// swallowed and yields the empty guid, the same result as having no template.
		/// </summary>
		public ATGuid GetCurrentTemplateGuid(ATGuid a_ownerGuid)
		{
			try
			{
				if(a_ownerGuid.IsEmptyGuid)
				{
					a_ownerGuid = ATAuthenticationServices.ClientIdentity.UserGuid;
				}

				IATTemplateManager templateManager = GetTemplateManager();
				ATTemplate template = templateManager.GetTemplateOfCategory(a_ownerGuid, "UserPresenceCfgTemplate");
				if(template != null)
				{
					return template.Guid;
				}
			}
			catch
			{
			}

			return ATGuid.EmptyGuid();
		}

		public AUPUserPresenceTemplateSerial ACSys_GetTemplate(ATGuid a_guid, bool a_reference)
		{
			// Runs GetTemplate under the system identity; the finally restores the previous token
			// even when GetTemplate throws.
			ATAuthenticationServices.PushSystemToken();

			try
			{
				return GetTemplate(a_guid, a_reference);
			}
			finally
			{
				ATAuthenticationServices.PopAuthenticationToken();
			}
		}

		/// <summary>
		/// Returns a cached template, loading it on a miss from the template manager plus the
		/// appointment patterns stored for the guid. With a_reference true the cached object itself
		/// is returned, so changes to it change the cache; otherwise a clone. An unknown guid,
		/// another category or a failed load gives null, and failures are logged rather than
		/// thrown.
		/// </summary>
		public AUPUserPresenceTemplateSerial GetTemplate(ATGuid a_guid, bool a_reference, string a_owner = null)
		{
			try
			{
				lock(m_templates)
				{
					// On a miss serial stays null unless the store has the guid, which leads to
					// the not-found log at the end.
					if(!m_templates.TryGetValue(a_guid, out AUPUserPresenceTemplateSerial serial))
					{
						IATTemplateManager templateManager = GetTemplateManager();
						ArrayList templateList = templateManager.Query(ATTemplateQueryParam.Guid, a_guid.ToString());
						if(templateList.Count > 0)
						{
							ATTemplate template = (ATTemplate)templateList[0];
							// A template of another category is rejected without caching, so a
							// later call queries the store again.
							if(template.Category != "UserPresenceCfgTemplate")
							{
								Log.Module.LOG_DEBUG("CALBEREL.Atlas.UserPresence.AUPConfigManager.GetTemplate", "Invalid Category");
								return null;
							}

							// Patterns are read before conversion because ConvertToSerial looks up
							// default pattern guids among them and drops config sections whose
							// default pattern is missing.
							OrderedDictionary patternsForDB = DBServices.ReadPatternsFromDB(a_guid);

							//initialise adminPatterns
							var adminPatterns = new AUPAppointmentPatternCollection(patternsForDB.Values, false);
							serial = ConvertToSerial(template, adminPatterns);
							m_templates.Add(a_guid, serial);
						}
					}

					if(serial != null)
					{
						// The owner's language texts are written onto the cached object, so they
						// stay in the cache and later callers see the texts of the last owner
						// given.
						if(!string.IsNullOrEmpty(a_owner))
						{
							serial.DefaultsStatusTextList = CreateDefaultStatusTexts(GetLanguage(new ATGuid(a_owner)));
						}
						return a_reference? serial : serial.Clone();
					}
				}
			}
			catch(Exception e)
			{
				Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPConfigManager.GetTemplate", e);
				return null;
			}

			Log.Module.LOG_DEBUG("CALBEREL.Atlas.UserPresence.AUPConfigManager.GetTemplate", "template {0} not found", a_guid);
			return null;
		}

		/// <summary>
		/// Finds the language of the first Language-category template owned by a_owner. It returns
		/// null when the owner has none or the language manager is missing, and
		/// CreateDefaultStatusTexts then falls back to the default language.
		/// </summary>
		private string GetLanguage(ATGuid a_owner)
		{
			IATUserLanguageManager mgr = ATLoaderServices.GetObject("Atlas", "UserLanguageManager") as IATUserLanguageManager;
			IATTemplateManager templateManager = GetTemplateManager();
			ArrayList templateList = templateManager.Query(ATTemplateQueryParam.Category, "Language");
			foreach(ATTemplate template in templateList)
			{
				if(template.OwnerGuid == a_owner)
				{
					return mgr?.GetLanguageTemplate(template.Guid)?.Language;
				}
			}
			return null;
		}

		/// <summary>
		/// Built once on first use as a disabled, read-only template without admin patterns; every
		/// caller gets its own clone, so the shared instance cannot be changed through this
		/// property.
		/// </summary>
		internal AUPUserPresenceTemplateSerial FallbackTemplate
		{
			get
			{
				lock(m_fallbackTemplateLock)
				{
					if(m_fallbackTemplate == null)
					{
						m_fallbackTemplate = CreateTemplate();
						m_fallbackTemplate.Policy = AUPPolicy.Disabled | AUPPolicy.ReadOnly;
						m_fallbackTemplate.AdminPatterns.Clear();
					}
					return m_fallbackTemplate.Clone();
				}
			}
		}

		/// <summary>
		/// Builds an unsaved template with an empty guid. The order matters: the admin patterns
		/// must exist before CreateDefaultUserConfig, which picks its default pattern guids from
		/// them.
		/// </summary>
		public AUPUserPresenceTemplateSerial CreateTemplate()
		{
			var template = new AUPUserPresenceTemplateSerial
			{
				AppointmentStatusList = CreateDefaultStatusList(false),
				AdminPatterns = CreateDefaultPatterns(ATGuid.EmptyGuid()),
				DefaultsStatusTextList = CreateDefaultStatusTexts()
			};

			CreateDefaultUserConfig(template.AdminPatterns, out AUPUserConfig cfg, out AUPUserConfigData cfgMask);

			template.SetUserConfig(cfg, cfgMask);

			return template;
		}

		/// <summary>
		/// Writes a template to the template manager, stores its admin patterns and refreshes the
		/// cache, returning the guid it was saved under. An empty guid, or a guid that neither
		/// cache nor store knows, creates a new template whose guid comes from TemplateCreate; a
		/// known guid updates it. The caller's object is changed in place (guid, timestamp, admin
		/// patterns), and failures are logged and rethrown.
		/// </summary>
		public ATGuid SaveTemplate(AUPUserPresenceTemplateSerial a_template)
		{
			Log.Module.LOG_DEBUG("CALBEREL.Atlas.UserPresence.AUPConfigManager.SaveTemplate", "Aktion SaveTemplate gestartet.");
			DateTime _startTime = DateTime.UtcNow;	//start collecting the start time
			try
			{
				lock(m_templates)
				{
					// The template is created inside the given container when
					// GuidTemplateContainer is set, otherwise without one; the other two paths
					// below make the same choice.
					if(a_template.Guid == ATGuid.EmptyGuid())
					{
						//neue Child-Vorlage wird erzeugt
						AUPUserPresenceTemplateSerial.SetModifyTimeStamp(a_template, DateTime.UtcNow);
						if(a_template.GuidTemplateContainer == ATGuid.EmptyGuid())
						{
							AUPUserPresenceTemplateSerial.SetGuid(a_template, GetTemplateManager().TemplateCreate(ConvertToTemplate(a_template)));
						}
						else
						{
							AUPUserPresenceTemplateSerial.SetGuid(a_template, GetTemplateManager().TemplateCreate(ConvertToTemplate(a_template), a_template.GuidTemplateContainer));
						}
					}
					else
					{
						// Uses the cached reference, loaded on a miss, only to read the stored
						// timestamp.
						AUPUserPresenceTemplateSerial original = GetTemplate(a_template.Guid, true);
						if(original == null)
						{
							//die neue Child-Vorlage wird nur normal gespeichert
							AUPUserPresenceTemplateSerial.SetModifyTimeStamp(a_template, DateTime.UtcNow);

							if(a_template.GuidTemplateContainer == ATGuid.EmptyGuid())
							{
								AUPUserPresenceTemplateSerial.SetGuid(a_template, GetTemplateManager().TemplateCreate(ConvertToTemplate(a_template)));
							}
							else
							{
								AUPUserPresenceTemplateSerial.SetGuid(a_template, GetTemplateManager().TemplateCreate(ConvertToTemplate(a_template), a_template.GuidTemplateContainer));
							}
						}
						else
						{
							// Optimistic concurrency: the caller's timestamp must match the stored
							// one, or the save is rejected as a concurrent edit. The exception is
							// logged below and passed on to the caller.
							if(original.ModifyTimeStamp != a_template.ModifyTimeStamp)
							{
								throw new ArgumentException("object already modified");
							}
							// The new timestamp is set before conversion so ConvertToTemplate
							// writes it, and the cached clone below carries the same value that
							// the next save must present.
							AUPUserPresenceTemplateSerial.SetModifyTimeStamp(a_template, DateTime.UtcNow);

							ATGuid result;
							if(a_template.GuidTemplateContainer == ATGuid.EmptyGuid())
							{
								result = GetTemplateManager().TemplateSave(ConvertToTemplate(a_template));
							}
							else
							{
								result = GetTemplateManager().TemplateSave(ConvertToTemplate(a_template), a_template.GuidTemplateContainer);
							}
                        // TemplateSave is expected to keep the guid it was given.
                        Log.Module.Assert(result == a_template.Guid, "CALBEREL.Atlas.UserPresence.AUPConfigManager.SaveTemplate");
						}

					}

					AUPUserConfig cfg = default(AUPUserConfig);
					AUPUserConfigData cfgMask = AUPUserConfigData.None;
					a_template.GetUserConfig(out cfg, out cfgMask);
					// Rebuilds the admin patterns as IntAppointmentPattern objects owned by the
					// saved guid, which matters for a new template whose guid was just assigned.
					var patternsForCache = new AUPAppointmentPatternCollection();
					foreach(AUPAppointmentPattern _pattern in a_template.AdminPatterns)
					{
						IntAppointmentPattern intPattern = IntAppointmentPattern.Convert(_pattern);
						intPattern.OwnerGuid = a_template.Guid;

						//check default status
						if((((cfgMask & AUPUserConfigData.SignedOnData) != 0) && (intPattern.AppointmentPatternGuid == cfg.SignedOnDefaultPattern)) ||
						   (((cfgMask & AUPUserConfigData.SignedOffData) != 0) && (intPattern.AppointmentPatternGuid == cfg.SignedOffDefaultPattern)) ||
						   (((cfgMask & AUPUserConfigData.AwayData) != 0) && (intPattern.AppointmentPatternGuid == cfg.AwayDefaultPattern)) ||
						   (((cfgMask & AUPUserConfigData.GroupWareData) != 0) && (intPattern.AppointmentPatternGuid == cfg.GroupWareDefaultPattern)))
						{
							// A pattern is marked Default only when its guid is one of the
							// config's default pattern guids and that section's flag is in the
							// mask; every other pattern is cleared. Example: with AwayData not in
							// the mask, the pattern named by AwayDefaultPattern loses its Default
							// flag unless an enabled section also names it.
							intPattern.Default = true;
						}
						else
						{
							intPattern.Default = false;
						}

						patternsForCache.Add(intPattern);
					}

					//save patterns for admin (server based)
					a_template.AdminPatterns = patternsForCache;

					// Replaces every pattern stored for the guid with this set, so patterns
					// removed from the template disappear from the store too.
					DBServices.OverwritePatternsInDB(a_template.Guid, patternsForCache);

					//copy template for cache
					if(m_templates.ContainsKey(a_template.Guid))
					{
						m_templates.Remove(a_template.Guid);
					}
					// The cache gets a clone, so later edits to the caller's object do not reach
					// the cache until the next save.
					AUPUserPresenceTemplateSerial templateForCache = a_template.Clone();
					m_templates.Add(a_template.Guid, templateForCache);
				}
				// Runs longer than one minute are logged at info level and shorter ones at debug;
				// DeleteTemplate, TemplateDuplicate and the timer run use the same rule.
				TimeSpan runTime = DateTime.UtcNow.Subtract(_startTime);
				if(runTime.TotalMinutes > 1)
				{
					Log.Module.LOG_INFO("CALBEREL.Atlas.UserPresence.AUPConfigManager.SaveTemplate", ResX.Ids_AUPTemplateActionObj("SaveTemplate", runTime.ToString()));
				}
				else
				{
					Log.Module.LOG_DEBUG("CALBEREL.Atlas.UserPresence.AUPConfigManager.SaveTemplate", ResX.Ids_AUPTemplateAction("SaveTemplate", runTime.ToString()));
				}
			}
			catch(Exception e)
			{
				Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPConfigManager.SaveTemplate", ResX.Ids_AUPTemplateActionFailedObj("SaveTemplate", DateTime.UtcNow.Subtract(_startTime).ToString(), e.ToString()));
				throw;
			}

			return a_template.Guid;
		}

		/// <summary>
		/// Maps the public query kind onto the template manager's parameter, and any other value
		/// throws ArgumentOutOfRangeException before the store is queried. Matches of other
		/// categories are dropped; each remaining one is loaded through GetTemplate as a clone with
		/// status texts in its owner's language, and ones that fail to load are skipped.
		/// </summary>
		public ArrayList QueryTemplates(AUPTemplateQueryParam a_queryParam, string a_value)
		{
			ATTemplateQueryParam templateQueryParam;
			switch(a_queryParam)
			{
			case AUPTemplateQueryParam.OwnGuid:
				templateQueryParam = ATTemplateQueryParam.OwnGuid;
				break;
			case AUPTemplateQueryParam.TemplateGuid:
				templateQueryParam = ATTemplateQueryParam.Guid;
				break;
			case AUPTemplateQueryParam.Name:
				templateQueryParam = ATTemplateQueryParam.Name;
				break;
			default:
				throw new ArgumentOutOfRangeException("a_queryParam");
			}

			ArrayList templates = GetTemplateManager().Query(templateQueryParam, a_value);

			ArrayList serialTemplates = new ArrayList();
			foreach(ATTemplate template in templates)
			{
				if(template.Category == "UserPresenceCfgTemplate")
				{
					AUPUserPresenceTemplateSerial patternTemplate = GetTemplate(template.Guid, false, template.OwnerGuid.ToString());
					if(patternTemplate != null)
					{
						serialTemplates.Add(patternTemplate);
					}
				}
			}

			return serialTemplates;
		}

		/// <summary>
		/// Deletes and then reapplies to the known team users; the private overload can skip that
		/// second step.
		/// </summary>
		public void DeleteTemplate(ATGuid a_guid)
		{
			DeleteTemplate(a_guid, true);
		}

		/// <summary>
		/// Removes the template from the store together with its stored patterns and its cache
		/// entry. A template of another category throws inside the try, so nothing is deleted and
		/// no users are touched; unlike SaveTemplate, failures are only logged.
		/// </summary>
		private void DeleteTemplate(ATGuid a_guid, bool a_fireEvent)
		{
			Log.Module.LOG_DEBUG("CALBEREL.Atlas.UserPresence.AUPConfigManager.DeleteTemplate", "Aktion DeleteTemplate gestartet.");
			DateTime _startTime = DateTime.UtcNow;	//start collecting the start time
			try
			{
				lock(m_templates)
				{
					IATTemplateManager templateManager = GetTemplateManager();
					ArrayList templateList = templateManager.Query(ATTemplateQueryParam.Guid, a_guid.ToString());
					if(templateList.Count > 0)
					{
						ATTemplate template = (ATTemplate)templateList[0];

						if(template.Category != "UserPresenceCfgTemplate")
						{
							throw new ArgumentException("invalid template category");
						}

						templateManager.TemplateDelete(a_guid);
					}

					// Cleanup also runs for a guid that is only cached, so a template already gone
					// from the store leaves no patterns or cache entry behind.
					if((templateList.Count > 0) || m_templates.ContainsKey(a_guid))
					{
						DBServices.DeleteAllAppointmentPatternsFromDB(a_guid);
						m_templates.Remove(a_guid);
					}
				}

				if(a_fireEvent)
				{
					// Each known team user gets the deleted guid with a null template, not forced;
					// only users whose presence reports a change are announced.
					ApplyTemplateToUsers(DBServices.GetKnownTeamUsers(), a_guid, null, false);
				}

				TimeSpan runTime = DateTime.UtcNow.Subtract(_startTime);
				if(runTime.TotalMinutes > 1)
				{
					Log.Module.LOG_INFO("CALBEREL.Atlas.UserPresence.AUPConfigManager.DeleteTemplate", ResX.Ids_AUPTemplateActionObj("DeleteTemplate", runTime.ToString()));
				}
				else
				{
					Log.Module.LOG_DEBUG("CALBEREL.Atlas.UserPresence.AUPConfigManager.DeleteTemplate", ResX.Ids_AUPTemplateAction("DeleteTemplate", runTime.ToString()));
				}
			}
			catch(Exception e)
			{
				Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPConfigManager.DeleteTemplate", ResX.Ids_AUPTemplateActionFailedObj("DeleteTemplate", DateTime.UtcNow.Subtract(_startTime).ToString(), e.ToString()));
			}
		}

		public void TemplateAssignChanged()
		{
		}

		#endregion

		/// <summary>
		/// Loaded on first use and kept; while the loader returns null the lookup is repeated on
		/// the next call.
		/// </summary>
		private IATUserManager GetUserManager()
		{
			return m_userManager ?? (m_userManager = ATLoaderServices.GetObject(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameUserManager) as IATUserManager);
		}

		/// <summary>
		/// True only when every bit of a_adminRole is among the admin's roles; a failed lookup
		/// counts as not having the role.
		/// </summary>
		private bool HasAdminRole(ATGuid a_adminGuid, ATAdminRoleEnum a_adminRole)
		{
			try
			{
				return (GetUserManager().AdminGetRoles(a_adminGuid) & a_adminRole) == a_adminRole;
			}
			catch
			{
				// ignored
			}

			return false;
		}

		/// <summary>
		/// Falls back to en when the server info is missing or cannot be read.
		/// </summary>
		private string GetServerLanguage()
		{
			try
			{
				ATServerInfo serverInfo = ATDataServices.GetServerInfo();
				if(serverInfo != null)
				{
					return serverInfo.ServerInternalLanguage;
				}
			}
			catch
			{
				// ignored
			}

			return "en"; // English is fallback
		}

		/// <summary>
		/// Writes one action-log entry for a reset user: the success text when a_ex is null,
		/// otherwise the failure text plus the exception message, both naming the user and the
		/// organisation path. An unknown user writes nothing, and a failure here is logged at debug
		/// level only, so it never stops the reset loop.
		/// </summary>
		private void AddToChangeLog_UserPresenceConfigReset(ATGuid a_gUser, string a_admin, bool a_bRoleSuperadmin, System.Globalization.CultureInfo a_ci, Exception a_ex)
		{
			try
			{
				ATUserSerial user = GetUserManager().UserGet(a_gUser, ATUserIncludeFlag.Organisation, false, ATUserIncludeFlag.None);
				if(user == null)
				{
					return;
				}

				if(a_ex == null)
				{
					ATVisualActionLogging.Log(
						"UserPresenceConfigReset",
						a_admin,
						string.Format(ATResourceServices.GetString("AtlasSrv", "ids_UserPresenceConfigResetToDefault", a_ci), ATUserCltServices.BuildUserName(user.FirstName, user.LastName)),
						ATResourceServices.GetString("AtlasSrv", "ids_FolderOrganisation", a_ci) + " > " + GetUserManager().ConfigGroupGetPath(user.ParentObjectGuid),
						string.Empty,
						a_bRoleSuperadmin);
				}
				else
				{
					ATVisualActionLogging.Log(
						"UserPresenceConfigReset",
						a_admin,
						string.Format(ATResourceServices.GetString("AtlasSrv", "ids_UserPresenceConfigResetToDefaultException", a_ci), ATUserCltServices.BuildUserName(user.FirstName, user.LastName)),
						ATResourceServices.GetString("AtlasSrv", "ids_FolderOrganisation", a_ci) + " > " + GetUserManager().ConfigGroupGetPath(user.ParentObjectGuid),
						a_ex.Message,
						a_bRoleSuperadmin);
				}
			}
			catch(Exception ex)
			{
				Log.Module.LOG_DEBUG("AUPConfigManager.AddToChangeLog_UserPresenceConfigReset", "Cannot add change log entry. Exception: " + ex.Message);
			}
		}

		/// <summary>
		/// Resets each listed user's presence configuration by applying the user's current template
		/// again with forcing and reset flags. Admin name, superadmin flag and server culture are
		/// computed once for all users. A failure for one user is recorded in the change log and
		/// logged while the rest continue, and a_userGuidsDone is called once per user whether it
		/// succeeded or failed, which allows progress reporting.
		/// </summary>
		public void ResetUserPresenceConfigToDefault(List<ATGuid> a_userGuids, Action<IEnumerable<ATGuid>> a_userGuidsDone)
		{
			// Null or empty input returns before any identity or language lookup.
			if(a_userGuids == null || a_userGuids.Count == 0)
				return;

			var adminFullname = ATAuthenticationServices.ClientIdentity.Fullname;
			var bRoleSuperadmin = HasAdminRole(ATAuthenticationServices.ClientIdentity.UserGuid, ATAdminRoleEnum.Superadmin);   // superadmin
			var serverLanguage = GetServerLanguage();
			var ci = System.Globalization.CultureInfo.CreateSpecificCulture(serverLanguage);

			foreach(var userGuid in a_userGuids)
			{
				try
				{
					AUPUserPresence userPresence = IntUserPresenceServices.Instance.GetUserPresence(userGuid) as AUPUserPresence;
					if(userPresence != null)
					{
						//user template
						ATGuid currentTemplateGuid = GetCurrentTemplateGuid(userGuid);

						// Only a cached template is used; when the current template is not cached,
						// null is passed to HandleChangedTemplate.
						AUPUserPresenceTemplateSerial template = null;
						lock(m_templates)
						{
							if(m_templates.TryGetValue(currentTemplateGuid, out AUPUserPresenceTemplateSerial matched))
							{
								template = matched.Clone();
								template.ResetFlags = AUPTemplateResetFlags.None;
								// The clone's flags ask for a reset of the automatic away,
								// groupware and agent settings; the cached object's flags stay as
								// they are.
								template.ResetFlags = AUPTemplateResetFlags.AwayAutoSettings | AUPTemplateResetFlags.GroupWareAutoSettings | AUPTemplateResetFlags.AgentSettings;
							}
						}

						Log.Module.LOG_DEBUGHIGH("AUPConfigManager.ResetUserPresenceConfigToDefault", new ATFormatString("Resetting user presence config for {0}\r\nTotal user count: {1}", userGuid, a_userGuids.Count));
						// The forcing argument is true here, while the template-change and
						// app-change handlers pass false.
						userPresence.HandleChangedTemplate(currentTemplateGuid, template, true, false);
					}

					//Change log - one entry for each user, because it must be known, which user had a config reset
					AddToChangeLog_UserPresenceConfigReset(userGuid, adminFullname, bRoleSuperadmin, ci, null);

					//notify all clients of the change
					IntUserPresenceServices.Instance.FireOnConfigChanged(new ATGuidCollection { userGuid });
				}
				catch(Exception ex)
				{
					AddToChangeLog_UserPresenceConfigReset(userGuid, adminFullname, bRoleSuperadmin, ci, ex);
					Log.Module.LOG_WARNING("AUPConfigManager.ResetUserPresenceConfigToDefault", ex);
				}
				finally
				{
					a_userGuidsDone?.Invoke(new List<ATGuid> { userGuid });
				}
			}
		}

		/// <summary>
		/// Copies a template as a new one inside a_guidTemplateContainer and returns the new guid,
		/// or the empty guid when the source is not found or the copy fails; failures are logged,
		/// not thrown.
		/// </summary>
		public ATGuid TemplateDuplicate(ATGuid a_templateGuid, ATGuid a_guidTemplateContainer)
		{
			Log.Module.LOG_DEBUG("CALBEREL.Atlas.UserPresence.AUPConfigManager.TemplateDuplicate", "Aktion TemplateDuplicate gestartet.");
			DateTime _startTime = DateTime.UtcNow;	//start collecting the start time
			ATGuid retval = ATGuid.Empty;

			try
			{
				lock(m_templates)
				{
					// A clone, so the guid and pattern changes below never touch the cached
					// source.
					AUPUserPresenceTemplateSerial serial = GetTemplate(a_templateGuid, false);
					if(serial == null)
					{
						Log.Module.LOG_DEBUG("CALBEREL.Atlas.UserPresence.AUPConfigManager.TemplateDuplicate", "Template {0} not found", a_templateGuid);
						return retval;
					}

					serial.GuidTemplateContainer = a_guidTemplateContainer;
					// The empty guid makes SaveTemplate create a new template instead of updating
					// the source.
					AUPUserPresenceTemplateSerial.SetGuid(serial, ATGuid.EmptyGuid());

					AUPUserConfig config = default(AUPUserConfig);
					AUPUserConfigData mask = AUPUserConfigData.None;
					serial.GetUserConfig(out config, out mask);

					AUPAppointmentPatternCollection newAdminPatterns = new AUPAppointmentPatternCollection();
					foreach(AUPAppointmentPattern genericPattern in serial.AdminPatterns)
					{
						// Every copied pattern gets a fresh guid, and a default pattern reference
						// in the config is moved to it. The checks are exclusive, so a pattern
						// matching several default fields remaps only the first of signed-on,
						// signed-off, away and groupware.
						ATGuid newPatternGuid = ATGuid.NewGuid();
						IntAppointmentPattern newPattern = IntAppointmentPattern.Convert(genericPattern);
						if(newPattern.AppointmentPatternGuid == config.SignedOnDefaultPattern)
						{
							config.SignedOnDefaultPattern = newPatternGuid;
						}
						else
						{
							if(newPattern.AppointmentPatternGuid == config.SignedOffDefaultPattern)
							{
								config.SignedOffDefaultPattern = newPatternGuid;
							}
							else
							{
								if(newPattern.AppointmentPatternGuid == config.AwayDefaultPattern)
								{
									config.AwayDefaultPattern = newPatternGuid;
								}
								else
								{
									if(newPattern.AppointmentPatternGuid == config.GroupWareDefaultPattern)
									{
										config.GroupWareDefaultPattern = newPatternGuid;
									}
								}
							}
						}

						newPattern.AppointmentPatternGuid = newPatternGuid;

						newAdminPatterns.Add(newPattern);
					}

					serial.AdminPatterns = newAdminPatterns;
					serial.SetUserConfig(config, mask);

					// SaveTemplate runs under the same cache lock, which is reentrant for this
					// thread.
					retval = SaveTemplate(serial);
				}

				TimeSpan runTime = DateTime.UtcNow.Subtract(_startTime);
				if(runTime.TotalMinutes > 1)
				{
					Log.Module.LOG_INFO("CALBEREL.Atlas.UserPresence.AUPConfigManager.TemplateDuplicate", ResX.Ids_AUPTemplateActionObj("TemplateDuplicate", runTime.ToString()));
				}
				else
				{
					Log.Module.LOG_DEBUG("CALBEREL.Atlas.UserPresence.AUPConfigManager.TemplateDuplicate", ResX.Ids_AUPTemplateAction("TemplateDuplicate", runTime.ToString()));
				}
			}
			catch(Exception e)
			{
				Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPConfigManager.TemplateDuplicate", ResX.Ids_AUPTemplateActionFailedObj("TemplateDuplicate", DateTime.UtcNow.Subtract(_startTime).ToString(), e.ToString()));
			}

			return retval;
		}

		/// <summary>
		/// Timer callback that applies templates to the users queued since the last run.
		/// Credentials are removed from the timer thread first. The queue is copied and cleared
		/// under its lock, so moves arriving during the apply start a new batch, and empty guids
		/// are skipped.
		/// </summary>
		private void m_timer_Elapsed(object sender, ElapsedEventArgs e)
		{
			AuthenticationCallContext.DeleteContext();	// remove the credentials from the current thread
			Hashtable users = null;
			lock(m_users.SyncRoot)
			{
				if(m_users.Count > 0)
				{
					users = m_users.Clone() as Hashtable;
					m_users.Clear();
				}
			}

			if(users == null || users.Count == 0)
				return;

			ATGuidCollection guidUsers = new ATGuidCollection();
			foreach(ATGuid userGuid in users.Keys)
			{
				if(!userGuid.IsEmptyGuid)
				{
					guidUsers.Add(userGuid);
				}
			}

			Log.Module.LOG_DEBUG("CALBEREL.Atlas.UserPresence.AUPConfigManager.m_timer_Elapsed", "Anwenden der Präsenzvorlage gestartet.");
			DateTime _startTime = DateTime.UtcNow;
			try
			{
				// Passes an empty template guid and no template, with forcing true; users whose
				// presence reports a change are announced together.
				ApplyTemplateToUsers(guidUsers, ATGuid.EmptyGuid(), null, true);

				TimeSpan runTime = DateTime.UtcNow.Subtract(_startTime);
				if(runTime.TotalMinutes > 1)
				{
					Log.Module.LOG_INFO("CALBEREL.Atlas.UserPresence.AUPConfigManager.m_timer_Elapsed", ResX.Ids_AUPTemplateAppliedObj(runTime.ToString()));
				}
				else
				{
					Log.Module.LOG_DEBUG("CALBEREL.Atlas.UserPresence.AUPConfigManager.m_timer_Elapsed", ResX.Ids_AUPTemplateApplied(runTime.ToString()));
				}
			}
			catch(Exception oEx)
			{
				Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPConfigManager.m_timer_Elapsed", ResX.Ids_AUPTemplateApplyFailedObj(DateTime.UtcNow.Subtract(_startTime).ToString(), oEx.ToString()));
			}
		}

		/// <summary>
		/// Stores the language lowercased for the default patterns and status texts built later,
		/// and sets the stored UserPresence.StandardTemplate version to 15. A null language throws.
		/// </summary>
		public void SetDefaultLanguage(string a_language)
		{
			int iCurrentServerSetupVersion = ATDataServices.GetVersion("UserPresence.NewInstallation");
			m_defaultLanguage = a_language.ToLower();

			int version = ATDataServices.GetVersion("UserPresence.StandardTemplate");
			ATDataServices.SetVersion("UserPresence.StandardTemplate", 15);
		}

		public void UserLanguageChanged(ATGuid a_userGuid, string a_language)
		{
		}

		/// <summary>
		/// Forwards to the calendar synchronizer; failures are logged and not passed on.
		/// </summary>
		public void UserChanged(ATUserSerial a_oldUser, ATUserSerial a_newUser)
		{
			try
			{
				UserPresenceCalendarSynchronizer.Instance.OnUserChanged(a_oldUser, a_newUser);
			}
			catch(Exception e)
			{
				Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPConfigManager.UserChanged", e);
			}
		}

		public void UserNew(ATGuid a_userGuid, ATUserSerial a_user)
		{
			try
			{
				UserPresenceCalendarSynchronizer.Instance.UserNew(a_userGuid, a_user);
			}
			catch(Exception e)
			{
				Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPConfigManager.UserNew", e);
			}
		}

		/// <summary>
		/// Unlike UserChanged and UserNew, failures are rethrown, and the user's presence resources
		/// are freed only after the synchronizer succeeded.
		/// </summary>
		public void UserRemoved(ATGuid a_userGuid)
		{
			try
			{
				UserPresenceCalendarSynchronizer.Instance.UserRemoved(a_userGuid);
				IntUserPresenceServices.Instance.FreeUserResources(a_userGuid);
			}
			catch(Exception e)
			{
				Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPConfigManager.UserRemoved", e);
				throw;
			}
		}

		public void UserMoved(ATGuid a_userGuid)
		{
		}

		/// <summary>
		/// Looked up on every call rather than kept in a field.
		/// </summary>
		private IATTemplateManager GetTemplateManager()
		{
			return ATLoaderServices.GetObject(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameTemplateManager) as IATTemplateManager;
		}

		/// <summary>
		/// Builds a serial from a stored template. Each config section is read only when its flag
		/// is in UserConfigDataMask, and the flag is cleared when a required value is empty or its
		/// default pattern is absent from a_adminPatterns, so a partly stored section counts as not
		/// configured. Malformed numbers or booleans make Convert throw, which GetTemplate logs and
		/// turns into null.
		/// </summary>
		private AUPUserPresenceTemplateSerial ConvertToSerial(ATTemplate a_template, AUPAppointmentPatternCollection a_adminPatterns)
		{
			// A template without a stored timestamp gets DateTime.MinValue, marked as UTC like a
			// read value.
			DateTime modifyTimeStamp = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
			string temp = GetUnitValue(a_template, "ModifiedTimeStamp");
			if(!string.IsNullOrEmpty(temp))
			{
				// The value is a DateTime.ToBinary number written by ConvertToTemplate; its kind
				// is forced to UTC after decoding.
				modifyTimeStamp = DateTime.SpecifyKind(DateTime.FromBinary(Convert.ToInt64(temp)), DateTimeKind.Utc);
			}

			var serial = new AUPUserPresenceTemplateSerial(a_template.Guid, modifyTimeStamp)
			{
				Name = a_template.Name,
				Description = a_template.Description
			};

			temp = GetUnitValue(a_template, "Policy");
			if(!string.IsNullOrEmpty(temp))
			{
				serial.Policy = (AUPPolicy)Convert.ToInt32(temp);
			}

			serial.AdminPatterns = a_adminPatterns;

			// GetUnitValues returns an empty array, never null, so a template without this unit
			// still gets the service's full status list with every status inactive.
			string[] activeStatusList = GetUnitValues(a_template, "AppointmentStatusList");
			if(activeStatusList != null)
			{
				// A status is active only when its guid text appears in the stored list.
				AUPAppointmentStatusCollection statusList = IntUserPresenceServices.Instance.AppointmentStatusList.Clone(false);
				foreach(AUPAppointmentStatus status in statusList)
				{
					status.Active = activeStatusList.Contains(status.StatusGuid.ToString());
				}
				serial.AppointmentStatusList = statusList;
			}

			var cfg = new AUPUserConfig();
			var cfgMask = AUPUserConfigData.None;
			temp = GetUnitValue(a_template, "UserConfigDataMask");
			if(!string.IsNullOrEmpty(temp))
			{
				cfgMask = (AUPUserConfigData)Convert.ToInt32(temp);
			}

			temp = GetUnitValue(a_template, "UserConfigReadonlyMask");
			if(!string.IsNullOrEmpty(temp))
			{
				// The read-only mask is applied whatever the data mask holds.
				AUPUserConfig.SetReadonlyMask(cfg, (AUPUserConfigData)Convert.ToInt32(temp));
			}

			//signed/globalOn
			if((cfgMask & AUPUserConfigData.SignedOnData) != 0)
			{
				// The signed-on default pattern is the admin pattern marked default for the
				// standard signed-on status, not a stored guid; when none exists the section is
				// dropped. The signed-off and away sections below work the same way.
				cfg.SignedOnDefaultPattern = a_adminPatterns.FindDefaultPatternGuid(IntUserPresenceServices.Instance.StdSignedOnStatusGuid);
				if(cfg.SignedOnDefaultPattern.IsEmptyGuid)
				{
					cfgMask &= ~AUPUserConfigData.SignedOnData;
				}

				temp = GetUnitValue(a_template, "SignedOnAutoEnabled");
				if(!string.IsNullOrEmpty(temp))
				{
					cfg.SignedOnAutoEnabled = Convert.ToBoolean(temp);
				}
				else
				{
					cfgMask &= ~AUPUserConfigData.SignedOnData;
				}
			}

			//signed/globalOff
			if((cfgMask & AUPUserConfigData.SignedOffData) != 0)
			{
				cfg.SignedOffDefaultPattern = a_adminPatterns.FindDefaultPatternGuid(IntUserPresenceServices.Instance.StdSignedOffStatusGuid);
				if(cfg.SignedOffDefaultPattern.IsEmptyGuid)
				{
					cfgMask &= ~AUPUserConfigData.SignedOffData;
				}

				temp = GetUnitValue(a_template, "SignedOffAutoEnabled");
				if(!string.IsNullOrEmpty(temp))
				{
					cfg.SignedOffAutoEnabled = Convert.ToBoolean(temp);
				}
				else
				{
					cfgMask &= ~AUPUserConfigData.SignedOffData;
				}
			}

			//Away
			if((cfgMask & AUPUserConfigData.AwayData) != 0)
			{
				cfg.AwayDefaultPattern = a_adminPatterns.FindDefaultPatternGuid(IntUserPresenceServices.Instance.StdPauseStatusGuid);
				if(cfg.AwayDefaultPattern.IsEmptyGuid)
				{
					cfgMask &= ~AUPUserConfigData.AwayData;
				}

				temp = GetUnitValue(a_template, "AwayAutoEnabled");
				if(!string.IsNullOrEmpty(temp))
				{
					cfg.AwayAutoEnabled = Convert.ToBoolean(temp);
				}
				else
				{
					cfgMask &= ~AUPUserConfigData.AwayData;
				}

				// Example: with AwayData set and AwayAutoEnabled stored but AwayAutoMinutes empty,
				// the flag is cleared here; values already read stay in cfg but are masked out.
				temp = GetUnitValue(a_template, "AwayAutoMinutes");
				if(!string.IsNullOrEmpty(temp))
				{
					cfg.AwayAutoMinutes = Convert.ToInt32(temp);
				}
				else
				{
					cfgMask &= ~AUPUserConfigData.AwayData;
				}

				temp = GetUnitValue(a_template, "AwayFlags");
				if(!string.IsNullOrEmpty(temp))
				{
					cfg.AwayFlags = (AUPAwayFlags)Convert.ToInt32(temp);
				}
				else
				{
					cfgMask &= ~AUPUserConfigData.AwayData;
				}
			}

			//GroupWare
			if((cfgMask & AUPUserConfigData.GroupWareData) != 0)
			{
				temp = GetUnitValue(a_template, "GroupWareAutoEnabled");
				if(!string.IsNullOrEmpty(temp))
				{
					cfg.GroupWareAutoEnabled = Convert.ToBoolean(temp);
				}
				else
				{
					cfgMask &= ~AUPUserConfigData.GroupWareData;
				}

				// A missing value counts as client-side sync and, unlike the other groupware
				// values, does not clear the section.
				temp = GetUnitValue(a_template, "GroupWareSyncMethodeByServer");
				if(!string.IsNullOrEmpty(temp))
				{
					cfg.GroupWareSyncMethodeByServer = Convert.ToBoolean(temp);
				}
				else
				{
					cfg.GroupWareSyncMethodeByServer = false;
				}

				// The local sync type is read only for client-side sync, and the Graph app fields
				// only when that type is GraphApi; otherwise they keep cfg's initial values.
				if(!(cfg.GroupWareSyncMethodeByServer))
				{
					temp = GetUnitValue(a_template, "GroupWareLocalSyncType");
					if(!string.IsNullOrEmpty(temp))
					{
						cfg.GroupWareLocalSyncType = (AUPGroupWareLocalSyncType)Convert.ToInt32(temp);

						if(cfg.GroupWareLocalSyncType == AUPGroupWareLocalSyncType.GraphApi)
						{
							cfg.GroupWareOutlook365AppId = GetUnitValue(a_template, "GroupWareOutlook365AppId");
							cfg.GroupWareOutlook365AppName = GetUnitValue(a_template, "GroupWareOutlook365AppName");
							cfg.GroupWareOutlook365ClientSecret = GetUnitValue(a_template, "GroupWareOutlook365ClientSecret");
							cfg.GroupWareOutlook365RedirectUrl = GetUnitValue(a_template, "GroupWareOutlook365RedirectUrl");
							cfg.GroupWareOutlook365Tenant = GetUnitValue(a_template, "GroupWareOutlook365Tenant");
						}
					}
				}


				// Unlike the other sections, the groupware default pattern is a stored guid, and
				// it must name a pattern present in a_adminPatterns.
				temp = GetUnitValue(a_template, "GroupWareDefaultPattern");
				if(!string.IsNullOrEmpty(temp))
				{
					cfg.GroupWareDefaultPattern = new ATGuid(temp);
					if((a_adminPatterns == null) || (a_adminPatterns[cfg.GroupWareDefaultPattern] == null))
					{
						cfgMask &= ~AUPUserConfigData.GroupWareData;
					}
				}
				else
				{
					cfgMask &= ~AUPUserConfigData.GroupWareData;
				}

				temp = GetUnitValue(a_template, "GroupWareSyncDays");
				if(!string.IsNullOrEmpty(temp))
				{
					cfg.GroupWareSyncDays = Convert.ToInt32(temp);
				}
				else
				{
					cfgMask &= ~AUPUserConfigData.GroupWareData;
				}

				temp = GetUnitValue(a_template, "GroupWareFlags");
				if(!string.IsNullOrEmpty(temp))
				{
					cfg.GroupWareFlags = (AUPGroupWareFlags)Convert.ToInt32(temp);
				}
				else
				{
					cfgMask &= ~AUPUserConfigData.GroupWareData;
				}
			}

			//Agent
			if((cfgMask & AUPUserConfigData.AgentData) != 0)
			{
				temp = GetUnitValue(a_template, "AgentEnabled");
				if(!string.IsNullOrEmpty(temp))
				{
					cfg.AgentEnabled = Convert.ToBoolean(temp);
				}
				else
				{
					cfgMask &= ~AUPUserConfigData.AgentData;
				}
			}

			//Skype for Business
			if((cfgMask & AUPUserConfigData.SkypeForBusinessData) != 0)
			{
				temp = GetUnitValue(a_template, "SkypeForBusinessSyncType");
				if(!string.IsNullOrEmpty(temp))
				{
					cfg.SkypeForBusinessSyncType = (AUPSkypeForBusinessSyncType)Convert.ToInt32(temp);
				}
				else
				{
					cfgMask &= ~AUPUserConfigData.SkypeForBusinessData;
				}

				temp = GetUnitValue(a_template, "SkypeForBusinessPresenceSyncMethodByServer");
				if(!string.IsNullOrEmpty(temp))
				{
					cfg.SkypeForBusinessPresenceSyncMethodByServer = Convert.ToBoolean(temp);
				}
				else
				{
					cfgMask &= ~AUPUserConfigData.SkypeForBusinessData;
				}

				temp = GetUnitValue(a_template, "SkypeForBusinessPresenceSyncOneWay");
				if(!string.IsNullOrEmpty(temp))
				{
					cfg.SkypeForBusinessPresenceSyncOneWay = Convert.ToBoolean(temp);
				}
				else
				{
					cfgMask &= ~AUPUserConfigData.SkypeForBusinessData;
				}
			}

			//Microsoft Teams
			if((cfgMask & AUPUserConfigData.MsTeamsData) != 0)
			{
				temp = GetUnitValue(a_template, "MsTeamsSyncType");
				if(!string.IsNullOrEmpty(temp))
				{
					cfg.MsTeamsSyncType = (AUPMsTeamsSyncType)Convert.ToInt32(temp);
				}
				else
				{
					cfgMask &= ~AUPUserConfigData.MsTeamsData;
				}

				temp = GetUnitValue(a_template, "MsTeamsRememberAccount");
				if(!string.IsNullOrEmpty(temp))
				{
					cfg.MsTeamsRememberAccount = Convert.ToBoolean(temp);
				}
				else
				{
					cfgMask &= ~AUPUserConfigData.MsTeamsData;
				}
			}

			//MicrophoneUsageSync
			if((cfgMask & AUPUserConfigData.MicrophoneUsageSyncData) != 0)
			{
				temp = GetUnitValue(a_template, "MicrophoneUsageSyncEnabled");
				if(!string.IsNullOrEmpty(temp))
				{
					cfg.MicrophoneUsageSyncEnabled = Convert.ToBoolean(temp);
				}
				else
				{
					cfgMask &= ~AUPUserConfigData.MicrophoneUsageSyncData;
				}

				temp = GetUnitValue(a_template, "MicrophoneUsageSyncWhitelist");
				if(!string.IsNullOrEmpty(temp))
				{
					cfg.MicrophoneUsageSyncWhitelist = MicrophoneUsageSyncProcessEntryCollection.Parse(temp);
				}
				else
				{
					cfgMask &= ~AUPUserConfigData.MicrophoneUsageSyncData;
				}
			}

			//set read/write flags
			if(cfgMask != AUPUserConfigData.None)
			{
				// With an empty mask SetUserConfig is not called, so the read-only mask read above
				// is not applied to the serial either.
				serial.SetUserConfig(cfg, cfgMask);
			}

			return serial;
		}

		/// <summary>
		/// Turns a serial into template units under the UserPresence/CFG/ prefix, the reverse of
		/// ConvertToSerial. Every key is written, and a section whose flag is not in the mask is
		/// written as empty strings, which ConvertToSerial reads as missing. Only the guids of
		/// active statuses are stored.
		/// </summary>
		private ATTemplate ConvertToTemplate(AUPUserPresenceTemplateSerial a_serial)
		{
			var template = new ATTemplate(a_serial.Guid, new ATTemplateUnitCollection())
			{
				Category = "UserPresenceCfgTemplate",
				Name = a_serial.Name,
				Description = a_serial.Description
			};

			// ToBinary keeps the kind and ticks, so FromBinary in ConvertToSerial restores the
			// same value and the timestamp check in SaveTemplate compares exact values.
			SetUnitValue(template, "ModifiedTimeStamp", a_serial.ModifyTimeStamp.ToBinary().ToString());

			SetUnitValue(template, "Policy", Convert.ToString((int)a_serial.Policy));

			var activeStatusList = new StringCollection();
			foreach(AUPAppointmentStatus status in a_serial.AppointmentStatusList)
			{
				if(status.Active)
				{
					activeStatusList.Add(status.StatusGuid.ToString());
				}
			}

			SetUnitValues(template, "AppointmentStatusList", activeStatusList);

			AUPUserConfig cfg = default(AUPUserConfig);
			AUPUserConfigData cfgMask = AUPUserConfigData.None;
			a_serial.GetUserConfig(out cfg, out cfgMask);

			SetUnitValue(template, "UserConfigDataMask", Convert.ToString((int)cfgMask));
			SetUnitValue(template, "UserConfigReadonlyMask", Convert.ToString((int)cfg.ReadonlyMask));

			//signed/globalOn
			if((cfgMask & AUPUserConfigData.SignedOnData) == 0)
			{
				SetUnitValue(template, "SignedOnAutoEnabled", "");
			}
			else
			{
				SetUnitValue(template, "SignedOnAutoEnabled", cfg.SignedOnAutoEnabled.ToString());
			}

			//signed/globalOff
			if((cfgMask & AUPUserConfigData.SignedOffData) == 0)
			{
				SetUnitValue(template, "SignedOffAutoEnabled", "");
			}
			else
			{
				SetUnitValue(template, "SignedOffAutoEnabled", cfg.SignedOffAutoEnabled.ToString());
			}

			//Away
			if((cfgMask & AUPUserConfigData.AwayData) == 0)
			{
				SetUnitValue(template, "AwayAutoEnabled", "");
				SetUnitValue(template, "AwayAutoMinutes", "");
				SetUnitValue(template, "AwayFlags", "");
			}
			else
			{
				SetUnitValue(template, "AwayAutoEnabled", cfg.AwayAutoEnabled.ToString());
				SetUnitValue(template, "AwayAutoMinutes", cfg.AwayAutoMinutes.ToString());
				SetUnitValue(template, "AwayFlags", Convert.ToString((int)cfg.AwayFlags));
			}

			//GroupWare
			if((cfgMask & AUPUserConfigData.GroupWareData) == 0)
			{
				SetUnitValue(template, "GroupWareAutoEnabled", "");
				SetUnitValue(template, "GroupWareDefaultPattern", "");
				SetUnitValue(template, "GroupWareSyncDays", "");
				SetUnitValue(template, "GroupWareSyncMethodeByServer", "");
				SetUnitValue(template, "GroupWareFlags", "");
				SetUnitValue(template, "GroupWareLocalSyncType", "");
				SetUnitValue(template, "GroupWareOutlook365AppId", "");
				SetUnitValue(template, "GroupWareOutlook365AppName", "");
				SetUnitValue(template, "GroupWareOutlook365ClientSecret", "");
				SetUnitValue(template, "GroupWareOutlook365Tenant", "");
				SetUnitValue(template, "GroupWareOutlook365RedirectUrl", "");
			}
			else
			{
				SetUnitValue(template, "GroupWareAutoEnabled", cfg.GroupWareAutoEnabled.ToString());
				// The groupware default pattern guid is stored as text, while the other sections'
				// default patterns are not stored and are found again by status on load.
				SetUnitValue(template, "GroupWareDefaultPattern", cfg.GroupWareDefaultPattern.ToString());
				SetUnitValue(template, "GroupWareSyncDays", cfg.GroupWareSyncDays.ToString());
				SetUnitValue(template, "GroupWareSyncMethodeByServer", cfg.GroupWareSyncMethodeByServer.ToString());
				SetUnitValue(template, "GroupWareFlags", Convert.ToString((int)cfg.GroupWareFlags));
				SetUnitValue(template, "GroupWareLocalSyncType", Convert.ToString((int)cfg.GroupWareLocalSyncType));
				SetUnitValue(template, "GroupWareOutlook365AppId", cfg.GroupWareOutlook365AppId);
				SetUnitValue(template, "GroupWareOutlook365AppName", cfg.GroupWareOutlook365AppName);
				SetUnitValue(template, "GroupWareOutlook365ClientSecret", cfg.GroupWareOutlook365ClientSecret);
				SetUnitValue(template, "GroupWareOutlook365Tenant", cfg.GroupWareOutlook365Tenant);
				SetUnitValue(template, "GroupWareOutlook365RedirectUrl", cfg.GroupWareOutlook365RedirectUrl);

			}

			//Agent
			if((cfgMask & AUPUserConfigData.AgentData) == 0)
			{
				SetUnitValue(template, "AgentEnabled", "");
			}
			else
			{
				SetUnitValue(template, "AgentEnabled", cfg.AgentEnabled.ToString());
			}

			//Skype for Business
			if((cfgMask & AUPUserConfigData.SkypeForBusinessData) == 0)
			{
				SetUnitValue(template, "SkypeForBusinessSyncType", "");
				SetUnitValue(template, "SkypeForBusinessPresenceSyncMethodByServer", "");
				SetUnitValue(template, "SkypeForBusinessPresenceSyncOneWay", "");
			}
			else
			{
				SetUnitValue(template, "SkypeForBusinessSyncType", Convert.ToString((int)cfg.SkypeForBusinessSyncType));
				SetUnitValue(template, "SkypeForBusinessPresenceSyncMethodByServer", cfg.SkypeForBusinessPresenceSyncMethodByServer.ToString());
				SetUnitValue(template, "SkypeForBusinessPresenceSyncOneWay", cfg.SkypeForBusinessPresenceSyncOneWay.ToString());
			}

			//Microsoft Teams
			if((cfgMask & AUPUserConfigData.MsTeamsData) == 0)
			{
				SetUnitValue(template, "MsTeamsSyncType", "");
				SetUnitValue(template, "MsTeamsRememberAccount", "");
			}
			else
			{
				SetUnitValue(template, "MsTeamsSyncType", Convert.ToString((int)cfg.MsTeamsSyncType));
				SetUnitValue(template, "MsTeamsRememberAccount", cfg.MsTeamsRememberAccount.ToString());
			}

			//MicrophoneUsageSync
			if((cfgMask & AUPUserConfigData.MicrophoneUsageSyncData) == 0)
			{
				SetUnitValue(template, "MicrophoneUsageSyncEnabled", "");
				SetUnitValue(template, "MicrophoneUsageSyncWhitelist", "");
			}
			else
			{
				SetUnitValue(template, "MicrophoneUsageSyncEnabled", cfg.MicrophoneUsageSyncEnabled.ToString());
				SetUnitValue(template, "MicrophoneUsageSyncWhitelist", cfg.MicrophoneUsageSyncWhitelist.ToString());
			}


			return template;
		}

		/// <summary>
		/// Returns the first value of the prefixed unit, or an empty string when the unit is
		/// missing or has no values; callers treat empty as not stored.
		/// </summary>
		private static string GetUnitValue(ATTemplate a_template, string a_name)
		{
			a_name = "UserPresence/CFG/" + a_name;
			if(a_template.Units.Contains(a_name))
			{
				ATTemplateUnit unit = a_template.Units[a_name];
				if(unit.Values.Count > 0)
				{
					return unit.Values[0];
				}
			}

			return "";
		}

		/// <summary>
		/// Copies all values of the prefixed unit; a missing or empty unit gives an empty array.
		/// </summary>
		private static string[] GetUnitValues(ATTemplate a_template, string a_name)
		{
			a_name = "UserPresence/CFG/" + a_name;
			if(a_template.Units.Contains(a_name))
			{
				ATTemplateUnit unit = a_template.Units[a_name];
				if(unit.Values.Count > 0)
				{
					var values = new string[unit.Values.Count];
					unit.Values.CopyTo(values, 0);
					return values;
				}
			}

			return new string[0];
		}

		/// <summary>
		/// Creates one admin pattern for each profile of each status, named from the profile in the
		/// default language. The first profile of a status yields that status's default pattern,
		/// which CreateDefaultUserConfig and ConvertToSerial look up by status. On failure the
		/// patterns built so far are returned.
		/// </summary>
		private AUPAppointmentPatternCollection CreateDefaultPatterns(ATGuid a_templateGuid)
		{
			var list = new AUPAppointmentPatternCollection();

			try
			{
				AUPAppointmentStatusCollection statusList = IntUserPresenceServices.Instance.AppointmentStatusList.Clone(true);  //readonly list

				// Language fallback: the value set by SetDefaultLanguage, else the service
				// default, which is then kept for later calls.
				if(string.IsNullOrEmpty(m_defaultLanguage))
				{
					m_defaultLanguage = IntUserPresenceServices.Instance.DefaultLanguage;
				}

				IntAppointmentPattern pattern = null;

				foreach(AUPAppointmentStatus status in statusList)
				{
					bool first = true;

					if(status.Profiles != null && status.Profiles.Count > 0)
					{
						foreach(StringDictionary profile in status.Profiles)
						{
							pattern = new IntAppointmentPattern();

							pattern.Name = GetName(profile, m_defaultLanguage);

							pattern.CreationUser = ATServices.UserXSSystemGuid;
							pattern.OwnerGuid = a_templateGuid;
							pattern.StatusGuid = status.StatusGuid;

							pattern.Default = first;
							pattern.IsAdmin = true;
							pattern.ReadonlyMask = AUPAppointmentPatternData.StatusTextTemplate | AUPAppointmentPatternData.DefaultStatusText;

							pattern.SetData(new AUPTeamStatusText { Enabled = true, Value = pattern.Name });

							// Cleared after the data is set, so the new pattern does not count as
							// edited.
							pattern.IsDirty = false;
							list.Add(pattern);

							first = false;
						}
					}
				}
			}
			catch(Exception e)
			{
				Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPConfigManager.CreateDefaultPatterns", e);
			}

			return list;
		}

		/// <summary>
		/// Returns a one-entry dictionary with the localized MS Teams status text. The language is
		/// a_language, then m_defaultLanguage, then the service default; on failure an empty
		/// dictionary is returned.
		/// </summary>
		private ListDictionary CreateDefaultStatusTexts(string a_language = null)
		{
			ListDictionary list = new ListDictionary();
			try
			{
				if(string.IsNullOrEmpty(m_defaultLanguage))
				{
					m_defaultLanguage = IntUserPresenceServices.Instance.DefaultLanguage;
				}

				if(string.IsNullOrEmpty(a_language))
				{
					a_language = m_defaultLanguage;
				}

				list.Add("MS Teams", ResX.Ids_MsTeamsStatusTextObj.GetLocalValue(a_language));
			}
			catch(Exception e)
			{
				Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPConfigManager.CreateDefaultStatusTexts", e);
			}

			return list;
		}

		/// <summary>
		/// Picks a localized name: the exact key, then the part before the first hyphen, then the
		/// default key, else a question mark. Example: for de-CH with keys de and default, the
		/// exact lookup fails, Split gives de and CH, and the de entry is returned; for plain de
		/// the split has one part, so the second step is skipped. StringDictionary keys are
		/// case-insensitive.
		/// </summary>
		public string GetName(StringDictionary a_names, string a_language = null)
		{
			a_language = a_language ?? string.Empty;
			if(a_names.ContainsKey(a_language))
			{
				return a_names[a_language].ToString();
			}

			string[] loc = a_language.Split(new[] {'-'});
			if((loc.Length > 1) && a_names.ContainsKey(loc[0]))
			{
				return a_names[loc[0]].ToString();
			}

			if(a_names.ContainsKey("default"))
			{
				return a_names["default"].ToString();
			}

			return "?";
		}

		/// <summary>
		/// Clones every status except those flagged FreeStatus; on failure the statuses cloned so
		/// far are returned.
		/// </summary>
		private AUPAppointmentStatusCollection CreateDefaultStatusList(bool a_readonly)
		{
			var list = new AUPAppointmentStatusCollection();
			try
			{

				foreach(AUPAppointmentStatus status in IntUserPresenceServices.Instance.AppointmentStatusList)
				{
					// don't add the "Free" status to a user status list; it's only used for the end of event behaviour
					if((status.Flags & AUPStatusFlags.FreeStatus) == 0)
					{
						list.Add(status.Clone(a_readonly));
					}
				}
			}
			catch(Exception e)
			{
				Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPConfigManager.CreateDefaultStatusList", e);
			}
			return list;
		}

		/// <summary>
		/// Default user config: away after 10 idle minutes, groupware sync over 30 days, agent and
		/// microphone sync off. Default pattern guids are taken from a_adminPatterns by standard
		/// status, so they are empty when no matching default pattern exists. The mask is set
		/// before the try, so it stays Defaults even when building fails partway.
		/// </summary>
		private void CreateDefaultUserConfig(AUPAppointmentPatternCollection a_adminPatterns, out AUPUserConfig a_config, out AUPUserConfigData a_mask)
		{
			a_config = new AUPUserConfig(AUPVersion.Version1, AUPUserConfigData.None);
			a_mask = AUPUserConfigData.Defaults;

			try
			{
				a_config.AgentEnabled = false;
				a_config.AgentID = string.Empty;
				a_config.AgentPIN = string.Empty;

				a_config.AwayAutoEnabled = true;
				a_config.AwayAutoMinutes = 10;

				a_config.AwayFlags = AUPAwayFlags.Blank;

				a_config.AwayDefaultPattern = a_adminPatterns.FindDefaultPatternGuid(IntUserPresenceServices.Instance.StdPauseStatusGuid);

				a_config.SignedOnAutoEnabled = true;
				a_config.SignedOnDefaultPattern = a_adminPatterns.FindDefaultPatternGuid(IntUserPresenceServices.Instance.StdSignedOnStatusGuid);

				a_config.SignedOffAutoEnabled = true;
				a_config.SignedOffDefaultPattern = a_adminPatterns.FindDefaultPatternGuid(IntUserPresenceServices.Instance.StdSignedOffStatusGuid);

				a_config.GroupWareAutoEnabled = true;
				a_config.GroupWareSyncDays = 30;
				a_config.GroupWareSyncMethodeByServer = false;
				a_config.GroupWareDefaultPattern = a_adminPatterns.FindDefaultPatternGuid(IntUserPresenceServices.Instance.StdBookedStatusGuid);

				a_config.GroupWareFlags = AUPGroupWareFlags.CalendarEnabled | AUPGroupWareFlags.UpdateAfterEventEnd | AUPGroupWareFlags.MultiDayEventsAsFull | AUPGroupWareFlags.PrivateEventsAsFull | AUPGroupWareFlags.OverwriteStatus;

				// Marks Skype for Business settings read-only; the two calls below add Microsoft
				// Teams and microphone usage the same way, so all three end up read-only.
				AUPUserConfig.SetReadonlyMask(a_config, a_config.ReadonlyMask | AUPUserConfigData.SkypeForBusinessData);


				//Skype for Business
				a_config.SkypeForBusinessSyncType = AUPSkypeForBusinessSyncType.ByEvents;
				a_config.SkypeForBusinessPresenceSyncMethodByServer = false;
				a_config.SkypeForBusinessPresenceSyncOneWay = true;
				AUPUserConfig.SetReadonlyMask(a_config, a_config.ReadonlyMask | AUPUserConfigData.MsTeamsData);


				//Microsoft Teams
				a_config.MsTeamsSyncType = AUPMsTeamsSyncType.ByEvents;

				a_config.MsTeamsRememberAccount = false;
				AUPUserConfig.SetReadonlyMask(a_config, a_config.ReadonlyMask | AUPUserConfigData.MicrophoneUsageSyncData);


				//MicrophoneUsage
				a_config.MicrophoneUsageSyncEnabled = false;
				a_config.MicrophoneUsageSyncWhitelist = MicrophoneUsageSyncProcessEntryCollection.DefaultWhitelist();

			}
			catch(Exception e)
			{
				Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPConfigManager.CreateDefaultUserConfig", e);
			}
		}

		/// <summary>
		/// Adds one unit holding a single value under the prefixed name.
		/// </summary>
		private void SetUnitValue(ATTemplate a_template, string a_name, string a_value)
		{
			a_name = "UserPresence/CFG/" + a_name;
			var values = new StringCollection();
			values.Add(a_value);
			a_template.Units.Add(new ATTemplateUnit(a_name, values, false, 1));
		}

		/// <summary>
		/// Same as SetUnitValue for a list, copying the values into a new collection.
		/// </summary>
		private void SetUnitValues(ATTemplate a_template, string a_name, StringCollection a_values)
		{
			a_name = "UserPresence/CFG/" + a_name;
			var values = new StringCollection();
			foreach(string value in a_values)
			{
				values.Add(value);
			}
			a_template.Units.Add(new ATTemplateUnit(a_name, values, false, 1));
		}

		/// <summary>
		/// Hands the template to each user's presence object and announces the users whose presence
		/// reports a change in one FireOnConfigChanged call. Null or empty a_users does nothing,
		/// users without an AUPUserPresence are skipped, and errors are logged, not thrown.
		/// </summary>
		private void ApplyTemplateToUsers(ATGuidCollection a_users, ATGuid a_guidTemplate, AUPUserPresenceTemplateSerial a_template, bool a_forceChange)
		{
			try
			{
				if((a_users == null) || (a_users.Count == 0))
				{
					return;
				}

				var changedUsers = new ATGuidCollection();

				foreach(ATGuid userGuid in a_users)
				{
					AUPUserPresence userPresence = IntUserPresenceServices.Instance.GetUserPresence(userGuid) as AUPUserPresence;
					if(userPresence != null)
					{
						if(userPresence.HandleChangedTemplate(a_guidTemplate, a_template, a_forceChange, false))
						{
							changedUsers.Add(userGuid);
						}
					}
				}

				if(changedUsers.Count > 0)
				{
					IntUserPresenceServices.Instance.FireOnConfigChanged(changedUsers);
				}
			}
			catch(Exception e)
			{
				Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPConfigManager.ApplyTemplateToUsers", e);
			}
		}

		/// <summary>
		/// Only the calberelAtlasUserPresence object type is known; any other throws
		/// ArgumentException.
		/// </summary>
		public Hashtable GetRightAttributes(string a_objectType)
		{
			if(a_objectType == "calberelAtlasUserPresence")
			{
				return ATSecurityManager.Instance.GetRightAttributes(typeof(AUPDirectoryObject));
			}
			throw new ArgumentException("GetRightAttributes " + a_objectType);
		}

		/// <summary>
		/// Disabled only when the workstation manager is available and the user's functions lack
		/// Presence; without the manager every user is Enabled.
		/// </summary>
		public static AUPPolicy GetPolicy(ATGuid a_userGuid)
		{
			if(GetWorkstationManager != null)
			{
				HashSet<string> functions = GetWorkstationManager.GetFunctionsForUser(a_userGuid);
				if (!functions.Contains("Presence"))
				{
					return AUPPolicy.Disabled;
				}
			}
			return AUPPolicy.Enabled;
		}

		/// <summary>
		/// Loaded on first use and kept in a static field; a null result is looked up again on the
		/// next call.
		/// </summary>
		private static IATWorkstationManager GetWorkstationManager
		{
			get
			{
				return s_workstationManager ?? (s_workstationManager = ATLoaderServices.GetObject(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameWorkstationManager) as IATWorkstationManager);
			}
		}
	}
}
