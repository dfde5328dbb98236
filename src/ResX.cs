/*
 * Gives each localized text of the user presence module a typed static member, so callers name a
 * member instead of spelling out a module name and a key. Every member passes the literal module
 * name "UserPresence" and a literal key to the resource layer. Plain properties call
 * ATResourceServices.GetString, and members that take arguments call ATResourceServices.Format
 * with those arguments in order. Members ending in Obj construct an ATResourceString from the same
 * module, key and arguments. Keys come in string/Obj pairs, except one that has only a string
 * form, and the class stores nothing, so each access makes a fresh call or a fresh object.
 */
using CALBEREL.Atlas.Resource;

namespace CALBEREL.Atlas.UserPresence {
    /// <summary>
    /// The class holds only static members and no fields, so it has no state to set up and no order
    /// in which calls must be made. The key literal on each line decides which text is fetched, and
    /// it does not always follow the member name's casing: Ids_RightAppointmentStatusCreate passes
    /// "ids_rightAppointmentStatusCreate" with a lowercase r. Renaming a member therefore leaves
    /// its lookup unchanged, while editing a key literal changes the text that comes back. When
    /// adding an entry, copy the key exactly as the resource data spells it rather than deriving it
    /// from the member name.
    /// </summary>
    internal sealed class ResX {
        /// <summary>
        /// The getter calls GetString every time it is read, and this class keeps no copy of the
        /// result. Reading the property twice makes two lookups, so whatever GetString does on each
        /// call happens again on each read.
        /// </summary>
        public static string Ids_RightAppointmentStatusCreate { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentStatusCreate"); } }
        /// <summary>
        /// The Obj companion of the property above passes the same module and key to the
        /// ATResourceString constructor instead of asking for the text now. Each read runs new, so
        /// callers get a separately constructed object every time. Both members of a pair must name
        /// the same key, or the string and object forms will refer to different texts.
        /// </summary>
        public static ATResourceString Ids_RightAppointmentStatusCreateObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentStatusCreate"); } }
        /// <summary>
        /// Keys ending in Desc pair with the key of the same name without the suffix, such as
        /// "ids_rightAppointmentStatusCreate" and "ids_rightAppointmentStatusCreateDesc". This
        /// gives one name text and one description text per right. The four status rights Create,
        /// Modify, Delete and Read each have both keys here.
        /// </summary>
        public static string Ids_RightAppointmentStatusCreateDesc { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentStatusCreateDesc"); } }
        public static ATResourceString Ids_RightAppointmentStatusCreateDescObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentStatusCreateDesc"); } }
        /// <summary>
        /// Modify follows the same four-member pattern as Create: string and Obj for the name key,
        /// then string and Obj for the Desc key. Any new right added to this group needs all four
        /// lines to keep the pattern.
        /// </summary>
        public static string Ids_RightAppointmentStatusModify { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentStatusModify"); } }
        public static ATResourceString Ids_RightAppointmentStatusModifyObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentStatusModify"); } }
        public static string Ids_RightAppointmentStatusModifyDesc { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentStatusModifyDesc"); } }
        public static ATResourceString Ids_RightAppointmentStatusModifyDescObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentStatusModifyDesc"); } }
        /// <summary>
        /// The Delete entries differ from their neighbours only in the verb inside the key literal.
        /// A copied line whose property name was edited but whose key was not would still compile
        /// and would fetch the wrong text.
        /// </summary>
        public static string Ids_RightAppointmentStatusDelete { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentStatusDelete"); } }
        public static ATResourceString Ids_RightAppointmentStatusDeleteObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentStatusDelete"); } }
        public static string Ids_RightAppointmentStatusDeleteDesc { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentStatusDeleteDesc"); } }
        public static ATResourceString Ids_RightAppointmentStatusDeleteDescObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentStatusDeleteDesc"); } }
        /// <summary>
        /// Read closes the status group. It has the same Desc companion as the other three verbs.
        /// </summary>
        public static string Ids_RightAppointmentStatusRead { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentStatusRead"); } }
        public static ATResourceString Ids_RightAppointmentStatusReadObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentStatusRead"); } }
        public static string Ids_RightAppointmentStatusReadDesc { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentStatusReadDesc"); } }
        public static ATResourceString Ids_RightAppointmentStatusReadDescObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentStatusReadDesc"); } }
        /// <summary>
        /// The appointment rights repeat the status group's four verbs, but their keys drop the
        /// word Status: "ids_rightAppointmentCreate" against "ids_rightAppointmentStatusCreate".
        /// The two groups differ by that one word, so check the literal when editing either one.
        /// </summary>
        public static string Ids_RightAppointmentCreate { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentCreate"); } }
        public static ATResourceString Ids_RightAppointmentCreateObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentCreate"); } }
        public static string Ids_RightAppointmentCreateDesc { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentCreateDesc"); } }
        public static ATResourceString Ids_RightAppointmentCreateDescObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentCreateDesc"); } }
        /// <summary>
        /// Like every key in the rights groups, this one starts with a lowercase "ids_right" even
        /// though the property starts with Ids_Right.
        /// </summary>
        public static string Ids_RightAppointmentModify { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentModify"); } }
        public static ATResourceString Ids_RightAppointmentModifyObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentModify"); } }
        public static string Ids_RightAppointmentModifyDesc { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentModifyDesc"); } }
        public static ATResourceString Ids_RightAppointmentModifyDescObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentModifyDesc"); } }
        /// <summary>
        /// Delete in the appointment group follows the same name/Desc, string/Obj layout as the
        /// status group.
        /// </summary>
        public static string Ids_RightAppointmentDelete { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentDelete"); } }
        public static ATResourceString Ids_RightAppointmentDeleteObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentDelete"); } }
        public static string Ids_RightAppointmentDeleteDesc { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentDeleteDesc"); } }
        public static ATResourceString Ids_RightAppointmentDeleteDescObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentDeleteDesc"); } }
        /// <summary>
        /// The appointment group ends with Read. The pattern group that follows uses the same verbs
        /// with Pattern inserted into the key.
        /// </summary>
        public static string Ids_RightAppointmentRead { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentRead"); } }
        public static ATResourceString Ids_RightAppointmentReadObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentRead"); } }
        public static string Ids_RightAppointmentReadDesc { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentReadDesc"); } }
        public static ATResourceString Ids_RightAppointmentReadDescObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentReadDesc"); } }
        /// <summary>
        /// The pattern rights use keys of the form "ids_rightAppointmentPattern" plus a verb.
        /// Besides the four verbs of the earlier groups, this group also has Enumerate.
        /// </summary>
        public static string Ids_RightAppointmentPatternCreate { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentPatternCreate"); } }
        public static ATResourceString Ids_RightAppointmentPatternCreateObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentPatternCreate"); } }
        public static string Ids_RightAppointmentPatternCreateDesc { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentPatternCreateDesc"); } }
        public static ATResourceString Ids_RightAppointmentPatternCreateDescObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentPatternCreateDesc"); } }
        /// <summary>
        /// Modify in the pattern group keeps the Desc companion layout, giving four members for
        /// this one right.
        /// </summary>
        public static string Ids_RightAppointmentPatternModify { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentPatternModify"); } }
        public static ATResourceString Ids_RightAppointmentPatternModifyObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentPatternModify"); } }
        public static string Ids_RightAppointmentPatternModifyDesc { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentPatternModifyDesc"); } }
        public static ATResourceString Ids_RightAppointmentPatternModifyDescObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentPatternModifyDesc"); } }
        /// <summary>
        /// Delete in the pattern group keeps the same layout as in the two groups above.
        /// </summary>
        public static string Ids_RightAppointmentPatternDelete { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentPatternDelete"); } }
        public static ATResourceString Ids_RightAppointmentPatternDeleteObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentPatternDelete"); } }
        public static string Ids_RightAppointmentPatternDeleteDesc { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentPatternDeleteDesc"); } }
        public static ATResourceString Ids_RightAppointmentPatternDeleteDescObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentPatternDeleteDesc"); } }
        /// <summary>
        /// Read in the pattern group keeps the same layout as in the two groups above.
        /// </summary>
        public static string Ids_RightAppointmentPatternRead { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentPatternRead"); } }
        public static ATResourceString Ids_RightAppointmentPatternReadObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentPatternRead"); } }
        public static string Ids_RightAppointmentPatternReadDesc { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentPatternReadDesc"); } }
        public static ATResourceString Ids_RightAppointmentPatternReadDescObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentPatternReadDesc"); } }
        /// <summary>
        /// Enumerate appears only in the pattern group: neither the status group nor the
        /// appointment group above has an Enumerate key.
        /// </summary>
        public static string Ids_RightAppointmentPatternEnumerate { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentPatternEnumerate"); } }
        public static ATResourceString Ids_RightAppointmentPatternEnumerateObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentPatternEnumerate"); } }
        public static string Ids_RightAppointmentPatternEnumerateDesc { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentPatternEnumerateDesc"); } }
        public static ATResourceString Ids_RightAppointmentPatternEnumerateDescObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentPatternEnumerateDesc"); } }
        /// <summary>
        /// This entry takes a value, so it is a method rather than a property and calls Format
        /// instead of GetString. For example, Ids_AUPAccessDeniedException("x") calls
        /// Format("UserPresence", "ids_AUPAccessDeniedException", "x"). Where the value lands in
        /// the text is decided by the resource text, not here.
        /// </summary>
        public static string Ids_AUPAccessDeniedException(object arg0) { return ATResourceServices.Format("UserPresence", "ids_AUPAccessDeniedException", arg0); } 
        /// <summary>
        /// The argument goes to the ATResourceString constructor together with the module and key,
        /// so the object is built from the value arg0 has at the moment of this call. The parameter
        /// is typed object, so any value, including null, compiles here.
        /// </summary>
        public static ATResourceString Ids_AUPAccessDeniedExceptionObj(object arg0) { return new ATResourceString("UserPresence", "ids_AUPAccessDeniedException", arg0); }
        /// <summary>
        /// Two licence-related denial keys exist side by side: this one takes no argument, and the
        /// next one adds Right to the key. Choose the one whose key matches the situation, because
        /// they fetch different texts.
        /// </summary>
        public static string Ids_AUPAccessDeniedNoLicenseException { get { return ATResourceServices.GetString("UserPresence", "ids_AUPAccessDeniedNoLicenseException"); } }
        public static ATResourceString Ids_AUPAccessDeniedNoLicenseExceptionObj { get { return new ATResourceString("UserPresence", "ids_AUPAccessDeniedNoLicenseException"); } }
        /// <summary>
        /// This key, like the one above, takes no argument, so both are properties that call
        /// GetString.
        /// </summary>
        public static string Ids_AUPAccessDeniedNoLicenseRightException { get { return ATResourceServices.GetString("UserPresence", "ids_AUPAccessDeniedNoLicenseRightException"); } }
        public static ATResourceString Ids_AUPAccessDeniedNoLicenseRightExceptionObj { get { return new ATResourceString("UserPresence", "ids_AUPAccessDeniedNoLicenseRightException"); } }
        /// <summary>
        /// This key takes one argument, passed to Format unchanged as object. Any conversion of a
        /// Guid or other value to text happens after this call, not in this class.
        /// </summary>
        public static string Ids_AUPNoStatusObjectForThisGuidException(object arg0) { return ATResourceServices.Format("UserPresence", "ids_AUPNoStatusObjectForThisGuidException", arg0); } 
        public static ATResourceString Ids_AUPNoStatusObjectForThisGuidExceptionObj(object arg0) { return new ATResourceString("UserPresence", "ids_AUPNoStatusObjectForThisGuidException", arg0); }
        /// <summary>
        /// This key takes no argument, so both members of the pair are properties.
        /// </summary>
        public static string Ids_ModuleDisplayName { get { return ATResourceServices.GetString("UserPresence", "ids_ModuleDisplayName"); } }
        public static ATResourceString Ids_ModuleDisplayNameObj { get { return new ATResourceString("UserPresence", "ids_ModuleDisplayName"); } }
        /// <summary>
        /// The property is Ids_DescrLogCategory, but the key is "ids_descrLogCategory" with a
        /// lowercase d. A calendar-specific variant with a similar key appears further down.
        /// </summary>
        public static string Ids_DescrLogCategory { get { return ATResourceServices.GetString("UserPresence", "ids_descrLogCategory"); } }
        public static ATResourceString Ids_DescrLogCategoryObj { get { return new ATResourceString("UserPresence", "ids_descrLogCategory"); } }
        /// <summary>
        /// The key is "ids_emptyResource", lowercase after the prefix. The method takes one
        /// argument that is forwarded to Format.
        /// </summary>
        public static string Ids_EmptyResource(object arg0) { return ATResourceServices.Format("UserPresence", "ids_emptyResource", arg0); } 
        public static ATResourceString Ids_EmptyResourceObj(object arg0) { return new ATResourceString("UserPresence", "ids_emptyResource", arg0); }
        /// <summary>
        /// The key keeps the spelling "Programm" exactly as written. It has to match the stored key
        /// letter for letter, so it must not be corrected in the literal alone.
        /// </summary>
        public static string Ids_UserPresenceTableProgrammVersionMismatch { get { return ATResourceServices.GetString("UserPresence", "ids_UserPresenceTableProgrammVersionMismatch"); } }
        public static ATResourceString Ids_UserPresenceTableProgrammVersionMismatchObj { get { return new ATResourceString("UserPresence", "ids_UserPresenceTableProgrammVersionMismatch"); } }
        /// <summary>
        /// This entry is formatted with one argument. As with every formatted entry, the string
        /// form returns finished text and the Obj form builds an object from the same inputs.
        /// </summary>
        public static string Ids_UserNameText(object arg0) { return ATResourceServices.Format("UserPresence", "ids_UserNameText", arg0); } 
        public static ATResourceString Ids_UserNameTextObj(object arg0) { return new ATResourceString("UserPresence", "ids_UserNameText", arg0); }
        /// <summary>
        /// The property name capitalises Current, but the key is "ids_currentAppointmentIsNull" in
        /// lowercase.
        /// </summary>
        public static string Ids_CurrentAppointmentIsNull { get { return ATResourceServices.GetString("UserPresence", "ids_currentAppointmentIsNull"); } }
        public static ATResourceString Ids_CurrentAppointmentIsNullObj { get { return new ATResourceString("UserPresence", "ids_currentAppointmentIsNull"); } }
        /// <summary>
        /// This entry formats one argument into the appointment text key, in the same way as the
        /// user name entry above.
        /// </summary>
        public static string Ids_AppointmentText(object arg0) { return ATResourceServices.Format("UserPresence", "ids_AppointmentText", arg0); } 
        public static ATResourceString Ids_AppointmentTextObj(object arg0) { return new ATResourceString("UserPresence", "ids_AppointmentText", arg0); }
        /// <summary>
        /// Enabled and Disabled are two separate fixed keys, not one key formatted with a flag. A
        /// caller picks one of the two properties to choose the text.
        /// </summary>
        public static string Ids_AUPDataObjectIsEnabled { get { return ATResourceServices.GetString("UserPresence", "ids_AUPDataObjectIsEnabled"); } }
        public static ATResourceString Ids_AUPDataObjectIsEnabledObj { get { return new ATResourceString("UserPresence", "ids_AUPDataObjectIsEnabled"); } }
        public static string Ids_AUPDataObjectIsDisabled { get { return ATResourceServices.GetString("UserPresence", "ids_AUPDataObjectIsDisabled"); } }
        public static ATResourceString Ids_AUPDataObjectIsDisabledObj { get { return new ATResourceString("UserPresence", "ids_AUPDataObjectIsDisabled"); } }
        /// <summary>
        /// This starts a run of text keys that each have an IsEmpty partner: call forwarding,
        /// company status, team status, conference setup and agent state. Each partner is a fixed
        /// property with no argument.
        /// </summary>
        public static string Ids_CallForwardingText { get { return ATResourceServices.GetString("UserPresence", "ids_CallForwardingText"); } }
        public static ATResourceString Ids_CallForwardingTextObj { get { return new ATResourceString("UserPresence", "ids_CallForwardingText"); } }
        /// <summary>
        /// This is the IsEmpty partner of the call forwarding text key above. Like its partner, it
        /// is a fixed property with no argument.
        /// </summary>
        public static string Ids_CallForwardingIsEmpty { get { return ATResourceServices.GetString("UserPresence", "ids_CallForwardingIsEmpty"); } }
        public static ATResourceString Ids_CallForwardingIsEmptyObj { get { return new ATResourceString("UserPresence", "ids_CallForwardingIsEmpty"); } }
        /// <summary>
        /// Company status follows the Text/TextIsEmpty naming: "ids_CompanyStatusText" and
        /// "ids_CompanyStatusTextIsEmpty".
        /// </summary>
        public static string Ids_CompanyStatusText { get { return ATResourceServices.GetString("UserPresence", "ids_CompanyStatusText"); } }
        public static ATResourceString Ids_CompanyStatusTextObj { get { return new ATResourceString("UserPresence", "ids_CompanyStatusText"); } }
        public static string Ids_CompanyStatusTextIsEmpty { get { return ATResourceServices.GetString("UserPresence", "ids_CompanyStatusTextIsEmpty"); } }
        public static ATResourceString Ids_CompanyStatusTextIsEmptyObj { get { return new ATResourceString("UserPresence", "ids_CompanyStatusTextIsEmpty"); } }
        /// <summary>
        /// Team status follows the same Text/TextIsEmpty naming as company status.
        /// </summary>
        public static string Ids_TeamStatusText { get { return ATResourceServices.GetString("UserPresence", "ids_TeamStatusText"); } }
        public static ATResourceString Ids_TeamStatusTextObj { get { return new ATResourceString("UserPresence", "ids_TeamStatusText"); } }
        public static string Ids_TeamStatusTextIsEmpty { get { return ATResourceServices.GetString("UserPresence", "ids_TeamStatusTextIsEmpty"); } }
        public static ATResourceString Ids_TeamStatusTextIsEmptyObj { get { return new ATResourceString("UserPresence", "ids_TeamStatusTextIsEmpty"); } }
        /// <summary>
        /// Conference setup has no Text suffix in either key: "ids_SetupConference" and
        /// "ids_SetupConferenceIsEmpty".
        /// </summary>
        public static string Ids_SetupConference { get { return ATResourceServices.GetString("UserPresence", "ids_SetupConference"); } }
        public static ATResourceString Ids_SetupConferenceObj { get { return new ATResourceString("UserPresence", "ids_SetupConference"); } }
        public static string Ids_SetupConferenceIsEmpty { get { return ATResourceServices.GetString("UserPresence", "ids_SetupConferenceIsEmpty"); } }
        public static ATResourceString Ids_SetupConferenceIsEmptyObj { get { return new ATResourceString("UserPresence", "ids_SetupConferenceIsEmpty"); } }
        /// <summary>
        /// The agent state keys break the Text/TextIsEmpty pattern: the first key is
        /// "ids_AgentStateText" but its partner is "ids_AgentStateIsEmpty", without Text. Do not
        /// derive one key from the other.
        /// </summary>
        public static string Ids_AgentStateText { get { return ATResourceServices.GetString("UserPresence", "ids_AgentStateText"); } }
        public static ATResourceString Ids_AgentStateTextObj { get { return new ATResourceString("UserPresence", "ids_AgentStateText"); } }
        public static string Ids_AgentStateIsEmpty { get { return ATResourceServices.GetString("UserPresence", "ids_AgentStateIsEmpty"); } }
        public static ATResourceString Ids_AgentStateIsEmptyObj { get { return new ATResourceString("UserPresence", "ids_AgentStateIsEmpty"); } }
        /// <summary>
        /// The new appointment texts are split into several keys: three formatted with one argument
        /// each (plain, Owner, Creator) and a fixed Data key. They are separate members, so the
        /// caller composes them.
        /// </summary>
        public static string Ids_NewAppointmentText(object arg0) { return ATResourceServices.Format("UserPresence", "ids_NewAppointmentText", arg0); } 
        public static ATResourceString Ids_NewAppointmentTextObj(object arg0) { return new ATResourceString("UserPresence", "ids_NewAppointmentText", arg0); }
        /// <summary>
        /// The Owner variant takes one argument and uses its own key, separate from the plain new
        /// appointment text.
        /// </summary>
        public static string Ids_NewAppointmentTextOwner(object arg0) { return ATResourceServices.Format("UserPresence", "ids_NewAppointmentTextOwner", arg0); } 
        public static ATResourceString Ids_NewAppointmentTextOwnerObj(object arg0) { return new ATResourceString("UserPresence", "ids_NewAppointmentTextOwner", arg0); }
        /// <summary>
        /// The Creator variant has the same shape as the Owner variant: one argument and its own
        /// key.
        /// </summary>
        public static string Ids_NewAppointmentTextCreator(object arg0) { return ATResourceServices.Format("UserPresence", "ids_NewAppointmentTextCreator", arg0); } 
        public static ATResourceString Ids_NewAppointmentTextCreatorObj(object arg0) { return new ATResourceString("UserPresence", "ids_NewAppointmentTextCreator", arg0); }
        /// <summary>
        /// Data takes no argument, unlike the three new appointment entries above it, so it is a
        /// property that calls GetString.
        /// </summary>
        public static string Ids_NewAppointmentTextData { get { return ATResourceServices.GetString("UserPresence", "ids_NewAppointmentTextData"); } }
        public static ATResourceString Ids_NewAppointmentTextDataObj { get { return new ATResourceString("UserPresence", "ids_NewAppointmentTextData"); } }
        /// <summary>
        /// The changes-made heading is followed by seven reason keys numbered 1 to 7 in the key
        /// literal. No member here takes the number as a parameter, so a reason is chosen by naming
        /// its member, for example Ids_NewAppointmentChangesMadeReason3 for
        /// "ids_NewAppointmentChangesMadeReason3".
        /// </summary>
        public static string Ids_NewAppointmentChangesMade { get { return ATResourceServices.GetString("UserPresence", "ids_NewAppointmentChangesMade"); } }
        public static ATResourceString Ids_NewAppointmentChangesMadeObj { get { return new ATResourceString("UserPresence", "ids_NewAppointmentChangesMade"); } }
        /// <summary>
        /// The first numbered reason is a fixed property, and so are all seven.
        /// </summary>
        public static string Ids_NewAppointmentChangesMadeReason1 { get { return ATResourceServices.GetString("UserPresence", "ids_NewAppointmentChangesMadeReason1"); } }
        public static ATResourceString Ids_NewAppointmentChangesMadeReason1Obj { get { return new ATResourceString("UserPresence", "ids_NewAppointmentChangesMadeReason1"); } }
        public static string Ids_NewAppointmentChangesMadeReason2 { get { return ATResourceServices.GetString("UserPresence", "ids_NewAppointmentChangesMadeReason2"); } }
        public static ATResourceString Ids_NewAppointmentChangesMadeReason2Obj { get { return new ATResourceString("UserPresence", "ids_NewAppointmentChangesMadeReason2"); } }
        /// <summary>
        /// Reason numbers exist only as digits in the names and keys. Adding an eighth reason means
        /// adding another string/Obj pair with the new digit in both.
        /// </summary>
        public static string Ids_NewAppointmentChangesMadeReason3 { get { return ATResourceServices.GetString("UserPresence", "ids_NewAppointmentChangesMadeReason3"); } }
        public static ATResourceString Ids_NewAppointmentChangesMadeReason3Obj { get { return new ATResourceString("UserPresence", "ids_NewAppointmentChangesMadeReason3"); } }
        public static string Ids_NewAppointmentChangesMadeReason4 { get { return ATResourceServices.GetString("UserPresence", "ids_NewAppointmentChangesMadeReason4"); } }
        public static ATResourceString Ids_NewAppointmentChangesMadeReason4Obj { get { return new ATResourceString("UserPresence", "ids_NewAppointmentChangesMadeReason4"); } }
        /// <summary>
        /// Reason5 sits in the same numbered run and has no argument.
        /// </summary>
        public static string Ids_NewAppointmentChangesMadeReason5 { get { return ATResourceServices.GetString("UserPresence", "ids_NewAppointmentChangesMadeReason5"); } }
        public static ATResourceString Ids_NewAppointmentChangesMadeReason5Obj { get { return new ATResourceString("UserPresence", "ids_NewAppointmentChangesMadeReason5"); } }
        public static string Ids_NewAppointmentChangesMadeReason6 { get { return ATResourceServices.GetString("UserPresence", "ids_NewAppointmentChangesMadeReason6"); } }
        public static ATResourceString Ids_NewAppointmentChangesMadeReason6Obj { get { return new ATResourceString("UserPresence", "ids_NewAppointmentChangesMadeReason6"); } }
        /// <summary>
        /// Reason7 is the highest number among these keys.
        /// </summary>
        public static string Ids_NewAppointmentChangesMadeReason7 { get { return ATResourceServices.GetString("UserPresence", "ids_NewAppointmentChangesMadeReason7"); } }
        public static ATResourceString Ids_NewAppointmentChangesMadeReason7Obj { get { return new ATResourceString("UserPresence", "ids_NewAppointmentChangesMadeReason7"); } }
        /// <summary>
        /// This error text is formatted with one argument, which goes to Format unchanged.
        /// </summary>
        public static string Ids_FreeUserResourcesError(object arg0) { return ATResourceServices.Format("UserPresence", "ids_FreeUserResourcesError", arg0); } 
        public static ATResourceString Ids_FreeUserResourcesErrorObj(object arg0) { return new ATResourceString("UserPresence", "ids_FreeUserResourcesError", arg0); }
        /// <summary>
        /// This key has no argument, so the text cannot carry details of the failure. A caller that
        /// needs them has to add them outside this accessor.
        /// </summary>
        public static string Ids_ReadAppointmentStatusListFromXMLError { get { return ATResourceServices.GetString("UserPresence", "ids_ReadAppointmentStatusListFromXMLError"); } }
        public static ATResourceString Ids_ReadAppointmentStatusListFromXMLErrorObj { get { return new ATResourceString("UserPresence", "ids_ReadAppointmentStatusListFromXMLError"); } }
        /// <summary>
        /// This key is formatted with one argument, forwarded as object like every other formatted
        /// argument in this class.
        /// </summary>
        public static string Ids_ObjectGuidIsNotUnique(object arg0) { return ATResourceServices.Format("UserPresence", "ids_ObjectGuidIsNotUnique", arg0); } 
        public static ATResourceString Ids_ObjectGuidIsNotUniqueObj(object arg0) { return new ATResourceString("UserPresence", "ids_ObjectGuidIsNotUnique", arg0); }
        /// <summary>
        /// This takes one argument in the same way as the key above.
        /// </summary>
        public static string Ids_ValueTypeIsNotValid(object arg0) { return ATResourceServices.Format("UserPresence", "ids_ValueTypeIsNotValid", arg0); } 
        public static ATResourceString Ids_ValueTypeIsNotValidObj(object arg0) { return new ATResourceString("UserPresence", "ids_ValueTypeIsNotValid", arg0); }
        /// <summary>
        /// This key is fixed: the text takes no value, so an offending offset cannot be inserted
        /// through this member.
        /// </summary>
        public static string Ids_UtcOffsetIsOutOfRange { get { return ATResourceServices.GetString("UserPresence", "ids_UtcOffsetIsOutOfRange"); } }
        public static ATResourceString Ids_UtcOffsetIsOutOfRangeObj { get { return new ATResourceString("UserPresence", "ids_UtcOffsetIsOutOfRange"); } }
        /// <summary>
        /// Description and name of the default template are two fixed keys, read separately.
        /// </summary>
        public static string Ids_DefaultTemplateDescription { get { return ATResourceServices.GetString("UserPresence", "ids_DefaultTemplateDescription"); } }
        public static ATResourceString Ids_DefaultTemplateDescriptionObj { get { return new ATResourceString("UserPresence", "ids_DefaultTemplateDescription"); } }
        public static string Ids_DefaultTemplateName { get { return ATResourceServices.GetString("UserPresence", "ids_DefaultTemplateName"); } }
        public static ATResourceString Ids_DefaultTemplateNameObj { get { return new ATResourceString("UserPresence", "ids_DefaultTemplateName"); } }
        /// <summary>
        /// Six fixed keys with the prefix "ids_CF_" follow: busy, fwd_all, fwd_external,
        /// fwd_internal, no_change and off. Their keys keep the underscores and lowercase parts
        /// exactly as the member names show them.
        /// </summary>
        public static string Ids_CF_busy { get { return ATResourceServices.GetString("UserPresence", "ids_CF_busy"); } }
        public static ATResourceString Ids_CF_busyObj { get { return new ATResourceString("UserPresence", "ids_CF_busy"); } }
        /// <summary>
        /// fwd_all, fwd_external and fwd_internal share the "fwd_" segment. Only the last part of
        /// the key tells them apart.
        /// </summary>
        public static string Ids_CF_fwd_all { get { return ATResourceServices.GetString("UserPresence", "ids_CF_fwd_all"); } }
        public static ATResourceString Ids_CF_fwd_allObj { get { return new ATResourceString("UserPresence", "ids_CF_fwd_all"); } }
        public static string Ids_CF_fwd_external { get { return ATResourceServices.GetString("UserPresence", "ids_CF_fwd_external"); } }
        public static ATResourceString Ids_CF_fwd_externalObj { get { return new ATResourceString("UserPresence", "ids_CF_fwd_external"); } }
        public static string Ids_CF_fwd_internal { get { return ATResourceServices.GetString("UserPresence", "ids_CF_fwd_internal"); } }
        public static ATResourceString Ids_CF_fwd_internalObj { get { return new ATResourceString("UserPresence", "ids_CF_fwd_internal"); } }
        /// <summary>
        /// no_change is another fixed key in this run, read with GetString like its neighbours.
        /// </summary>
        public static string Ids_CF_no_change { get { return ATResourceServices.GetString("UserPresence", "ids_CF_no_change"); } }
        public static ATResourceString Ids_CF_no_changeObj { get { return new ATResourceString("UserPresence", "ids_CF_no_change"); } }
        /// <summary>
        /// off is the last fixed key of the run.
        /// </summary>
        public static string Ids_CF_off { get { return ATResourceServices.GetString("UserPresence", "ids_CF_off"); } }
        public static ATResourceString Ids_CF_offObj { get { return new ATResourceString("UserPresence", "ids_CF_off"); } }
        /// <summary>
        /// These three denial texts each take one argument, passed through Format.
        /// </summary>
        public static string Ids_AUPAppointmentStatusModifyDeniedException(object arg0) { return ATResourceServices.Format("UserPresence", "ids_AUPAppointmentStatusModifyDeniedException", arg0); } 
        public static ATResourceString Ids_AUPAppointmentStatusModifyDeniedExceptionObj(object arg0) { return new ATResourceString("UserPresence", "ids_AUPAppointmentStatusModifyDeniedException", arg0); }
        /// <summary>
        /// The user configuration denial has the same one-argument shape as the appointment status
        /// denial above.
        /// </summary>
        public static string Ids_AUPUserConfigModifyDeniedException(object arg0) { return ATResourceServices.Format("UserPresence", "ids_AUPUserConfigModifyDeniedException", arg0); } 
        public static ATResourceString Ids_AUPUserConfigModifyDeniedExceptionObj(object arg0) { return new ATResourceString("UserPresence", "ids_AUPUserConfigModifyDeniedException", arg0); }
        /// <summary>
        /// Info denial is the third key of this kind, again with one argument.
        /// </summary>
        public static string Ids_AUPAppointmentInfoDeniedException(object arg0) { return ATResourceServices.Format("UserPresence", "ids_AUPAppointmentInfoDeniedException", arg0); } 
        public static ATResourceString Ids_AUPAppointmentInfoDeniedExceptionObj(object arg0) { return new ATResourceString("UserPresence", "ids_AUPAppointmentInfoDeniedException", arg0); }
        /// <summary>
        /// This is the first entry with two arguments, forwarded to Format in parameter order. For
        /// example, Ids_AccessCheckFailed(a, b) calls Format("UserPresence",
        /// "ids_AccessCheckFailed", a, b), so swapping the arguments at a call site swaps where
        /// they appear in the text.
        /// </summary>
        public static string Ids_AccessCheckFailed(object arg0, object arg1) { return ATResourceServices.Format("UserPresence", "ids_AccessCheckFailed", arg0, arg1); } 
        public static ATResourceString Ids_AccessCheckFailedObj(object arg0, object arg1) { return new ATResourceString("UserPresence", "ids_AccessCheckFailed", arg0, arg1); }
        /// <summary>
        /// This takes one argument, passed on to Format unchanged.
        /// </summary>
        public static string Ids_AUPAppointmentPatternNameExistException(object arg0) { return ATResourceServices.Format("UserPresence", "ids_AUPAppointmentPatternNameExistException", arg0); } 
        public static ATResourceString Ids_AUPAppointmentPatternNameExistExceptionObj(object arg0) { return new ATResourceString("UserPresence", "ids_AUPAppointmentPatternNameExistException", arg0); }
        /// <summary>
        /// The template texts take different numbers of arguments: Action takes two, ActionFailed
        /// three, Applied one and ApplyFailed two. Each failure key takes one more value than its
        /// success key.
        /// </summary>
        public static string Ids_AUPTemplateAction(object arg0, object arg1) { return ATResourceServices.Format("UserPresence", "ids_AUPTemplateAction", arg0, arg1); } 
        public static ATResourceString Ids_AUPTemplateActionObj(object arg0, object arg1) { return new ATResourceString("UserPresence", "ids_AUPTemplateAction", arg0, arg1); }
        /// <summary>
        /// This has three arguments, forwarded as arg0, arg1, arg2 in that order to both Format and
        /// the ATResourceString constructor.
        /// </summary>
        public static string Ids_AUPTemplateActionFailed(object arg0, object arg1, object arg2) { return ATResourceServices.Format("UserPresence", "ids_AUPTemplateActionFailed", arg0, arg1, arg2); } 
        public static ATResourceString Ids_AUPTemplateActionFailedObj(object arg0, object arg1, object arg2) { return new ATResourceString("UserPresence", "ids_AUPTemplateActionFailed", arg0, arg1, arg2); }
        /// <summary>
        /// Applied takes a single argument, one fewer than Action.
        /// </summary>
        public static string Ids_AUPTemplateApplied(object arg0) { return ATResourceServices.Format("UserPresence", "ids_AUPTemplateApplied", arg0); } 
        public static ATResourceString Ids_AUPTemplateAppliedObj(object arg0) { return new ATResourceString("UserPresence", "ids_AUPTemplateApplied", arg0); }
        /// <summary>
        /// ApplyFailed takes two arguments, one more than Applied.
        /// </summary>
        public static string Ids_AUPTemplateApplyFailed(object arg0, object arg1) { return ATResourceServices.Format("UserPresence", "ids_AUPTemplateApplyFailed", arg0, arg1); } 
        public static ATResourceString Ids_AUPTemplateApplyFailedObj(object arg0, object arg1) { return new ATResourceString("UserPresence", "ids_AUPTemplateApplyFailed", arg0, arg1); }
        /// <summary>
        /// This description belongs to the right "ids_rightAppointmentShowInfoPublicCommonStatus",
        /// whose name key is declared further down with the other Public entries. Only its Desc
        /// pair sits here, ahead of the Private group.
        /// </summary>
        public static string Ids_RightAppointmentShowInfoPublicCommonStatusDesc { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentShowInfoPublicCommonStatusDesc"); } }
        public static ATResourceString Ids_RightAppointmentShowInfoPublicCommonStatusDescObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentShowInfoPublicCommonStatusDesc"); } }
        /// <summary>
        /// The ShowInfo rights come in a Private set and a Public set, each with AllStatus,
        /// CommonStatus, CompanyText, Creator, Period, TeamStatus, TeamText and ProfileName, and
        /// each with a Desc key. That makes eight name/description pairs per set.
        /// </summary>
        public static string Ids_RightAppointmentShowInfoPrivateAllStatus { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentShowInfoPrivateAllStatus"); } }
        public static ATResourceString Ids_RightAppointmentShowInfoPrivateAllStatusObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentShowInfoPrivateAllStatus"); } }
        public static string Ids_RightAppointmentShowInfoPrivateAllStatusDesc { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentShowInfoPrivateAllStatusDesc"); } }
        public static ATResourceString Ids_RightAppointmentShowInfoPrivateAllStatusDescObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentShowInfoPrivateAllStatusDesc"); } }
        /// <summary>
        /// Private CommonStatus has its name and Desc keys next to each other, unlike its Public
        /// counterpart.
        /// </summary>
        public static string Ids_RightAppointmentShowInfoPrivateCommonStatus { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentShowInfoPrivateCommonStatus"); } }
        public static ATResourceString Ids_RightAppointmentShowInfoPrivateCommonStatusObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentShowInfoPrivateCommonStatus"); } }
        public static string Ids_RightAppointmentShowInfoPrivateCommonStatusDesc { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentShowInfoPrivateCommonStatusDesc"); } }
        public static ATResourceString Ids_RightAppointmentShowInfoPrivateCommonStatusDescObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentShowInfoPrivateCommonStatusDesc"); } }
        /// <summary>
        /// CompanyText in the Private set pairs with
        /// "ids_rightAppointmentShowInfoPublicCompanyText" in the Public set. The two differ only
        /// in the Private/Public word.
        /// </summary>
        public static string Ids_RightAppointmentShowInfoPrivateCompanyText { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentShowInfoPrivateCompanyText"); } }
        public static ATResourceString Ids_RightAppointmentShowInfoPrivateCompanyTextObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentShowInfoPrivateCompanyText"); } }
        public static string Ids_RightAppointmentShowInfoPrivateCompanyTextDesc { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentShowInfoPrivateCompanyTextDesc"); } }
        public static ATResourceString Ids_RightAppointmentShowInfoPrivateCompanyTextDescObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentShowInfoPrivateCompanyTextDesc"); } }
        /// <summary>
        /// Creator in the Private set follows the same name/Desc layout.
        /// </summary>
        public static string Ids_RightAppointmentShowInfoPrivateCreator { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentShowInfoPrivateCreator"); } }
        public static ATResourceString Ids_RightAppointmentShowInfoPrivateCreatorObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentShowInfoPrivateCreator"); } }
        public static string Ids_RightAppointmentShowInfoPrivateCreatorDesc { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentShowInfoPrivateCreatorDesc"); } }
        public static ATResourceString Ids_RightAppointmentShowInfoPrivateCreatorDescObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentShowInfoPrivateCreatorDesc"); } }
        /// <summary>
        /// Period follows the same layout. Its Public twin appears further down.
        /// </summary>
        public static string Ids_RightAppointmentShowInfoPrivatePeriod { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentShowInfoPrivatePeriod"); } }
        public static ATResourceString Ids_RightAppointmentShowInfoPrivatePeriodObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentShowInfoPrivatePeriod"); } }
        public static string Ids_RightAppointmentShowInfoPrivatePeriodDesc { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentShowInfoPrivatePeriodDesc"); } }
        public static ATResourceString Ids_RightAppointmentShowInfoPrivatePeriodDescObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentShowInfoPrivatePeriodDesc"); } }
        /// <summary>
        /// TeamStatus and TeamText are separate rights with separate keys, like CompanyText and
        /// CommonStatus.
        /// </summary>
        public static string Ids_RightAppointmentShowInfoPrivateTeamStatus { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentShowInfoPrivateTeamStatus"); } }
        public static ATResourceString Ids_RightAppointmentShowInfoPrivateTeamStatusObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentShowInfoPrivateTeamStatus"); } }
        public static string Ids_RightAppointmentShowInfoPrivateTeamStatusDesc { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentShowInfoPrivateTeamStatusDesc"); } }
        public static ATResourceString Ids_RightAppointmentShowInfoPrivateTeamStatusDescObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentShowInfoPrivateTeamStatusDesc"); } }
        /// <summary>
        /// TeamText closes the contiguous part of the Private set. Private ProfileName is declared
        /// after the Public set.
        /// </summary>
        public static string Ids_RightAppointmentShowInfoPrivateTeamText { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentShowInfoPrivateTeamText"); } }
        public static ATResourceString Ids_RightAppointmentShowInfoPrivateTeamTextObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentShowInfoPrivateTeamText"); } }
        public static string Ids_RightAppointmentShowInfoPrivateTeamTextDesc { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentShowInfoPrivateTeamTextDesc"); } }
        public static ATResourceString Ids_RightAppointmentShowInfoPrivateTeamTextDescObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentShowInfoPrivateTeamTextDesc"); } }
        /// <summary>
        /// The Public set starts here with AllStatus. Its CommonStatus description was declared
        /// earlier, before the Private set.
        /// </summary>
        public static string Ids_RightAppointmentShowInfoPublicAllStatus { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentShowInfoPublicAllStatus"); } }
        public static ATResourceString Ids_RightAppointmentShowInfoPublicAllStatusObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentShowInfoPublicAllStatus"); } }
        public static string Ids_RightAppointmentShowInfoPublicAllStatusDesc { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentShowInfoPublicAllStatusDesc"); } }
        public static ATResourceString Ids_RightAppointmentShowInfoPublicAllStatusDescObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentShowInfoPublicAllStatusDesc"); } }
        /// <summary>
        /// The name key of Public CommonStatus, with no Desc pair right after it, because that pair
        /// is declared before the Private set.
        /// </summary>
        public static string Ids_RightAppointmentShowInfoPublicCommonStatus { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentShowInfoPublicCommonStatus"); } }
        public static ATResourceString Ids_RightAppointmentShowInfoPublicCommonStatusObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentShowInfoPublicCommonStatus"); } }
        /// <summary>
        /// The Public set continues in the same order as the Private set: CompanyText, Creator,
        /// Period, TeamStatus, TeamText.
        /// </summary>
        public static string Ids_RightAppointmentShowInfoPublicCompanyText { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentShowInfoPublicCompanyText"); } }
        public static ATResourceString Ids_RightAppointmentShowInfoPublicCompanyTextObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentShowInfoPublicCompanyText"); } }
        public static string Ids_RightAppointmentShowInfoPublicCompanyTextDesc { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentShowInfoPublicCompanyTextDesc"); } }
        public static ATResourceString Ids_RightAppointmentShowInfoPublicCompanyTextDescObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentShowInfoPublicCompanyTextDesc"); } }
        /// <summary>
        /// Creator in the Public set uses the same four-member layout.
        /// </summary>
        public static string Ids_RightAppointmentShowInfoPublicCreator { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentShowInfoPublicCreator"); } }
        public static ATResourceString Ids_RightAppointmentShowInfoPublicCreatorObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentShowInfoPublicCreator"); } }
        public static string Ids_RightAppointmentShowInfoPublicCreatorDesc { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentShowInfoPublicCreatorDesc"); } }
        public static ATResourceString Ids_RightAppointmentShowInfoPublicCreatorDescObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentShowInfoPublicCreatorDesc"); } }
        /// <summary>
        /// Period in the Public set uses the same four-member layout.
        /// </summary>
        public static string Ids_RightAppointmentShowInfoPublicPeriod { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentShowInfoPublicPeriod"); } }
        public static ATResourceString Ids_RightAppointmentShowInfoPublicPeriodObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentShowInfoPublicPeriod"); } }
        public static string Ids_RightAppointmentShowInfoPublicPeriodDesc { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentShowInfoPublicPeriodDesc"); } }
        public static ATResourceString Ids_RightAppointmentShowInfoPublicPeriodDescObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentShowInfoPublicPeriodDesc"); } }
        /// <summary>
        /// TeamStatus in the Public set uses the same four-member layout.
        /// </summary>
        public static string Ids_RightAppointmentShowInfoPublicTeamStatus { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentShowInfoPublicTeamStatus"); } }
        public static ATResourceString Ids_RightAppointmentShowInfoPublicTeamStatusObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentShowInfoPublicTeamStatus"); } }
        public static string Ids_RightAppointmentShowInfoPublicTeamStatusDesc { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentShowInfoPublicTeamStatusDesc"); } }
        public static ATResourceString Ids_RightAppointmentShowInfoPublicTeamStatusDescObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentShowInfoPublicTeamStatusDesc"); } }
        /// <summary>
        /// TeamText in the Public set uses the same four-member layout.
        /// </summary>
        public static string Ids_RightAppointmentShowInfoPublicTeamText { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentShowInfoPublicTeamText"); } }
        public static ATResourceString Ids_RightAppointmentShowInfoPublicTeamTextObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentShowInfoPublicTeamText"); } }
        public static string Ids_RightAppointmentShowInfoPublicTeamTextDesc { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentShowInfoPublicTeamTextDesc"); } }
        public static ATResourceString Ids_RightAppointmentShowInfoPublicTeamTextDescObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentShowInfoPublicTeamTextDesc"); } }
        /// <summary>
        /// ProfileName entries come last: Public first, then Private, each with its Desc key.
        /// </summary>
        public static string Ids_RightAppointmentShowInfoPublicProfileName { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentShowInfoPublicProfileName"); } }
        public static ATResourceString Ids_RightAppointmentShowInfoPublicProfileNameObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentShowInfoPublicProfileName"); } }
        public static string Ids_RightAppointmentShowInfoPublicProfileNameDesc { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentShowInfoPublicProfileNameDesc"); } }
        public static ATResourceString Ids_RightAppointmentShowInfoPublicProfileNameDescObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentShowInfoPublicProfileNameDesc"); } }
        /// <summary>
        /// This completes the eighth Private right, separated from the other seven Private entries
        /// by the Public set.
        /// </summary>
        public static string Ids_RightAppointmentShowInfoPrivateProfileName { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentShowInfoPrivateProfileName"); } }
        public static ATResourceString Ids_RightAppointmentShowInfoPrivateProfileNameObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentShowInfoPrivateProfileName"); } }
        public static string Ids_RightAppointmentShowInfoPrivateProfileNameDesc { get { return ATResourceServices.GetString("UserPresence", "ids_rightAppointmentShowInfoPrivateProfileNameDesc"); } }
        public static ATResourceString Ids_RightAppointmentShowInfoPrivateProfileNameDescObj { get { return new ATResourceString("UserPresence", "ids_rightAppointmentShowInfoPrivateProfileNameDesc"); } }
        /// <summary>
        /// These display texts take different numbers of arguments: DisplayTime takes four,
        /// AllDayLong one, AllDayLongNoTime none and Today two. Each value passes in parameter
        /// order, so a caller needs the right member for the number of parts it has.
        /// </summary>
        public static string Ids_AUPPeriodHelper_DisplayTime(object arg0, object arg1, object arg2, object arg3) { return ATResourceServices.Format("UserPresence", "ids_AUPPeriodHelper_DisplayTime", arg0, arg1, arg2, arg3); } 
        public static ATResourceString Ids_AUPPeriodHelper_DisplayTimeObj(object arg0, object arg1, object arg2, object arg3) { return new ATResourceString("UserPresence", "ids_AUPPeriodHelper_DisplayTime", arg0, arg1, arg2, arg3); }
        /// <summary>
        /// AllDayLong takes one value, while its NoTime variant below takes none and is therefore a
        /// property.
        /// </summary>
        public static string Ids_AUPPeriodHelper_DisplayTime_AllDayLong(object arg0) { return ATResourceServices.Format("UserPresence", "ids_AUPPeriodHelper_DisplayTime_AllDayLong", arg0); } 
        public static ATResourceString Ids_AUPPeriodHelper_DisplayTime_AllDayLongObj(object arg0) { return new ATResourceString("UserPresence", "ids_AUPPeriodHelper_DisplayTime_AllDayLong", arg0); }
        /// <summary>
        /// This is the only DisplayTime key without arguments, read through GetString.
        /// </summary>
        public static string Ids_AUPPeriodHelper_DisplayTime_AllDayLongNoTime { get { return ATResourceServices.GetString("UserPresence", "ids_AUPPeriodHelper_DisplayTime_AllDayLongNoTime"); } }
        public static ATResourceString Ids_AUPPeriodHelper_DisplayTime_AllDayLongNoTimeObj { get { return new ATResourceString("UserPresence", "ids_AUPPeriodHelper_DisplayTime_AllDayLongNoTime"); } }
        /// <summary>
        /// The Today variant of DisplayTime takes two arguments.
        /// </summary>
        public static string Ids_AUPPeriodHelper_DisplayTime_Today(object arg0, object arg1) { return ATResourceServices.Format("UserPresence", "ids_AUPPeriodHelper_DisplayTime_Today", arg0, arg1); } 
        public static ATResourceString Ids_AUPPeriodHelper_DisplayTime_TodayObj(object arg0, object arg1) { return new ATResourceString("UserPresence", "ids_AUPPeriodHelper_DisplayTime_Today", arg0, arg1); }
        /// <summary>
        /// Month, Week and Year are fixed end-time texts with no arguments. Today and NotToday are
        /// formatted with one and three arguments respectively.
        /// </summary>
        public static string Ids_AUPPeriodHelper_EndTime_Month { get { return ATResourceServices.GetString("UserPresence", "ids_AUPPeriodHelper_EndTime_Month"); } }
        public static ATResourceString Ids_AUPPeriodHelper_EndTime_MonthObj { get { return new ATResourceString("UserPresence", "ids_AUPPeriodHelper_EndTime_Month"); } }
        /// <summary>
        /// NotToday takes three arguments for the end time, forwarded as arg0 to arg2.
        /// </summary>
        public static string Ids_AUPPeriodHelper_EndTime_NotToday(object arg0, object arg1, object arg2) { return ATResourceServices.Format("UserPresence", "ids_AUPPeriodHelper_EndTime_NotToday", arg0, arg1, arg2); } 
        public static ATResourceString Ids_AUPPeriodHelper_EndTime_NotTodayObj(object arg0, object arg1, object arg2) { return new ATResourceString("UserPresence", "ids_AUPPeriodHelper_EndTime_NotToday", arg0, arg1, arg2); }
        /// <summary>
        /// The Today form of the end time takes one argument.
        /// </summary>
        public static string Ids_AUPPeriodHelper_EndTime_Today(object arg0) { return ATResourceServices.Format("UserPresence", "ids_AUPPeriodHelper_EndTime_Today", arg0); } 
        public static ATResourceString Ids_AUPPeriodHelper_EndTime_TodayObj(object arg0) { return new ATResourceString("UserPresence", "ids_AUPPeriodHelper_EndTime_Today", arg0); }
        /// <summary>
        /// Week has no argument, like Month and Year.
        /// </summary>
        public static string Ids_AUPPeriodHelper_EndTime_Week { get { return ATResourceServices.GetString("UserPresence", "ids_AUPPeriodHelper_EndTime_Week"); } }
        public static ATResourceString Ids_AUPPeriodHelper_EndTime_WeekObj { get { return new ATResourceString("UserPresence", "ids_AUPPeriodHelper_EndTime_Week"); } }
        /// <summary>
        /// Year has no argument, like Month and Week.
        /// </summary>
        public static string Ids_AUPPeriodHelper_EndTime_Year { get { return ATResourceServices.GetString("UserPresence", "ids_AUPPeriodHelper_EndTime_Year"); } }
        public static ATResourceString Ids_AUPPeriodHelper_EndTime_YearObj { get { return new ATResourceString("UserPresence", "ids_AUPPeriodHelper_EndTime_Year"); } }
        /// <summary>
        /// The start-time keys mirror the end-time NotToday and Today keys with three and one
        /// arguments, but have no Month, Week or Year variants.
        /// </summary>
        public static string Ids_AUPPeriodHelper_StartTime_NotToday(object arg0, object arg1, object arg2) { return ATResourceServices.Format("UserPresence", "ids_AUPPeriodHelper_StartTime_NotToday", arg0, arg1, arg2); } 
        public static ATResourceString Ids_AUPPeriodHelper_StartTime_NotTodayObj(object arg0, object arg1, object arg2) { return new ATResourceString("UserPresence", "ids_AUPPeriodHelper_StartTime_NotToday", arg0, arg1, arg2); }
        /// <summary>
        /// The Today form of the start time takes one argument, like its end-time counterpart.
        /// </summary>
        public static string Ids_AUPPeriodHelper_StartTime_Today(object arg0) { return ATResourceServices.Format("UserPresence", "ids_AUPPeriodHelper_StartTime_Today", arg0); } 
        public static ATResourceString Ids_AUPPeriodHelper_StartTime_TodayObj(object arg0) { return new ATResourceString("UserPresence", "ids_AUPPeriodHelper_StartTime_Today", arg0); }
        /// <summary>
        /// The property is Ids_PresenceDurationUnlimited, but the key is
        /// "ids_presenceDurationUnlimited" with a lowercase p.
        /// </summary>
        public static string Ids_PresenceDurationUnlimited { get { return ATResourceServices.GetString("UserPresence", "ids_presenceDurationUnlimited"); } }
        public static ATResourceString Ids_PresenceDurationUnlimitedObj { get { return new ATResourceString("UserPresence", "ids_presenceDurationUnlimited"); } }
        /// <summary>
        /// The three template and default-pattern texts that follow each take one argument.
        /// </summary>
        public static string Ids_CheckAndResetPresenceTemplate(object arg0) { return ATResourceServices.Format("UserPresence", "ids_CheckAndResetPresenceTemplate", arg0); } 
        public static ATResourceString Ids_CheckAndResetPresenceTemplateObj(object arg0) { return new ATResourceString("UserPresence", "ids_CheckAndResetPresenceTemplate", arg0); }
        /// <summary>
        /// This takes one argument, forwarded to Format.
        /// </summary>
        public static string Ids_NoDefaultPatternForUser(object arg0) { return ATResourceServices.Format("UserPresence", "ids_NoDefaultPatternForUser", arg0); } 
        public static ATResourceString Ids_NoDefaultPatternForUserObj(object arg0) { return new ATResourceString("UserPresence", "ids_NoDefaultPatternForUser", arg0); }
        /// <summary>
        /// This has the same one-argument shape as the two entries above.
        /// </summary>
        public static string Ids_UserHasNoPresenceTemplate(object arg0) { return ATResourceServices.Format("UserPresence", "ids_UserHasNoPresenceTemplate", arg0); } 
        public static ATResourceString Ids_UserHasNoPresenceTemplateObj(object arg0) { return new ATResourceString("UserPresence", "ids_UserHasNoPresenceTemplate", arg0); }
        /// <summary>
        /// The calendar sync keys use the prefix "ids_CalendarSync_". Most take one argument,
        /// StartAll takes none, and WarningAdvise, WarningUnadvise and WrongDefaultPattern take
        /// two.
        /// </summary>
        public static string Ids_CalendarSync_CacheMailbox(object arg0) { return ATResourceServices.Format("UserPresence", "ids_CalendarSync_CacheMailbox", arg0); } 
        public static ATResourceString Ids_CalendarSync_CacheMailboxObj(object arg0) { return new ATResourceString("UserPresence", "ids_CalendarSync_CacheMailbox", arg0); }
        /// <summary>
        /// CalendarChanged takes one argument.
        /// </summary>
        public static string Ids_CalendarSync_CalendarChanged(object arg0) { return ATResourceServices.Format("UserPresence", "ids_CalendarSync_CalendarChanged", arg0); } 
        public static ATResourceString Ids_CalendarSync_CalendarChangedObj(object arg0) { return new ATResourceString("UserPresence", "ids_CalendarSync_CalendarChanged", arg0); }
        /// <summary>
        /// Finish takes one argument, like Start below.
        /// </summary>
        public static string Ids_CalendarSync_Finish(object arg0) { return ATResourceServices.Format("UserPresence", "ids_CalendarSync_Finish", arg0); } 
        public static ATResourceString Ids_CalendarSync_FinishObj(object arg0) { return new ATResourceString("UserPresence", "ids_CalendarSync_Finish", arg0); }
        /// <summary>
        /// ProfileChanged takes one argument.
        /// </summary>
        public static string Ids_CalendarSync_ProfileChanged(object arg0) { return ATResourceServices.Format("UserPresence", "ids_CalendarSync_ProfileChanged", arg0); } 
        public static ATResourceString Ids_CalendarSync_ProfileChangedObj(object arg0) { return new ATResourceString("UserPresence", "ids_CalendarSync_ProfileChanged", arg0); }
        /// <summary>
        /// Start takes one argument, whereas StartAll below takes none.
        /// </summary>
        public static string Ids_CalendarSync_Start(object arg0) { return ATResourceServices.Format("UserPresence", "ids_CalendarSync_Start", arg0); } 
        public static ATResourceString Ids_CalendarSync_StartObj(object arg0) { return new ATResourceString("UserPresence", "ids_CalendarSync_Start", arg0); }
        /// <summary>
        /// StartAll is the only calendar sync key here without arguments, so it is a property.
        /// </summary>
        public static string Ids_CalendarSync_StartAll { get { return ATResourceServices.GetString("UserPresence", "ids_CalendarSync_StartAll"); } }
        public static ATResourceString Ids_CalendarSync_StartAllObj { get { return new ATResourceString("UserPresence", "ids_CalendarSync_StartAll"); } }
        /// <summary>
        /// StartObserve and StartUnObserve are separate keys, each with one argument.
        /// </summary>
        public static string Ids_CalendarSync_StartObserve(object arg0) { return ATResourceServices.Format("UserPresence", "ids_CalendarSync_StartObserve", arg0); } 
        public static ATResourceString Ids_CalendarSync_StartObserveObj(object arg0) { return new ATResourceString("UserPresence", "ids_CalendarSync_StartObserve", arg0); }
        /// <summary>
        /// The key keeps the capital O in "StartUnObserve" exactly as the stored key must have it.
        /// </summary>
        public static string Ids_CalendarSync_StartUnObserve(object arg0) { return ATResourceServices.Format("UserPresence", "ids_CalendarSync_StartUnObserve", arg0); } 
        public static ATResourceString Ids_CalendarSync_StartUnObserveObj(object arg0) { return new ATResourceString("UserPresence", "ids_CalendarSync_StartUnObserve", arg0); }
        /// <summary>
        /// UnCacheMailbox is the counterpart of CacheMailbox above, with the same single argument.
        /// </summary>
        public static string Ids_CalendarSync_UnCacheMailbox(object arg0) { return ATResourceServices.Format("UserPresence", "ids_CalendarSync_UnCacheMailbox", arg0); } 
        public static ATResourceString Ids_CalendarSync_UnCacheMailboxObj(object arg0) { return new ATResourceString("UserPresence", "ids_CalendarSync_UnCacheMailbox", arg0); }
        /// <summary>
        /// WarningAdvise and WarningUnadvise each take two arguments in parameter order.
        /// </summary>
        public static string Ids_CalendarSync_WarningAdvise(object arg0, object arg1) { return ATResourceServices.Format("UserPresence", "ids_CalendarSync_WarningAdvise", arg0, arg1); } 
        public static ATResourceString Ids_CalendarSync_WarningAdviseObj(object arg0, object arg1) { return new ATResourceString("UserPresence", "ids_CalendarSync_WarningAdvise", arg0, arg1); }
        /// <summary>
        /// This takes two arguments in the same order as WarningAdvise.
        /// </summary>
        public static string Ids_CalendarSync_WarningUnadvise(object arg0, object arg1) { return ATResourceServices.Format("UserPresence", "ids_CalendarSync_WarningUnadvise", arg0, arg1); } 
        public static ATResourceString Ids_CalendarSync_WarningUnadviseObj(object arg0, object arg1) { return new ATResourceString("UserPresence", "ids_CalendarSync_WarningUnadvise", arg0, arg1); }
        /// <summary>
        /// WrongDefaultPattern takes two arguments, passed unchanged.
        /// </summary>
        public static string Ids_CalendarSync_WrongDefaultPattern(object arg0, object arg1) { return ATResourceServices.Format("UserPresence", "ids_CalendarSync_WrongDefaultPattern", arg0, arg1); } 
        public static ATResourceString Ids_CalendarSync_WrongDefaultPatternObj(object arg0, object arg1) { return new ATResourceString("UserPresence", "ids_CalendarSync_WrongDefaultPattern", arg0, arg1); }
        /// <summary>
        /// These keys use the prefix "ids_Calendar_Sync" with the underscore after Calendar, not
        /// "ids_CalendarSync_". Keys of the two calendar families cannot be built from a shared
        /// prefix.
        /// </summary>
        public static string Ids_Calendar_SyncCouldNotParseCategoriesForUser(object arg0) { return ATResourceServices.Format("UserPresence", "ids_Calendar_SyncCouldNotParseCategoriesForUser", arg0); } 
        public static ATResourceString Ids_Calendar_SyncCouldNotParseCategoriesForUserObj(object arg0) { return new ATResourceString("UserPresence", "ids_Calendar_SyncCouldNotParseCategoriesForUser", arg0); }
        /// <summary>
        /// SyncFailedForUser takes one argument.
        /// </summary>
        public static string Ids_Calendar_SyncFailedForUser(object arg0) { return ATResourceServices.Format("UserPresence", "ids_Calendar_SyncFailedForUser", arg0); } 
        public static ATResourceString Ids_Calendar_SyncFailedForUserObj(object arg0) { return new ATResourceString("UserPresence", "ids_Calendar_SyncFailedForUser", arg0); }
        /// <summary>
        /// This key has a string accessor and no ATResourceString companion in this class. It is
        /// formatted with one argument like its neighbours.
        /// </summary>
        public static string Ids_Calendar_SyncFailedForUserAndRetry(object arg0) { return ATResourceServices.Format("UserPresence", "ids_Calendar_SyncFailedForUserAndRetry", arg0); } 
        /// <summary>
        /// The no-licence sync failure takes one argument and has the usual Obj pair.
        /// </summary>
        public static string Ids_Calendar_SyncFailedNoLicense(object arg0) { return ATResourceServices.Format("UserPresence", "ids_Calendar_SyncFailedNoLicense", arg0); } 
        public static ATResourceString Ids_Calendar_SyncFailedNoLicenseObj(object arg0) { return new ATResourceString("UserPresence", "ids_Calendar_SyncFailedNoLicense", arg0); }
        /// <summary>
        /// The key is "ids_descrLogCategoryCalendar", lowercase after the prefix, matching the
        /// style of the general log category key above.
        /// </summary>
        public static string Ids_DescrLogCategoryCalendar { get { return ATResourceServices.GetString("UserPresence", "ids_descrLogCategoryCalendar"); } }
        public static ATResourceString Ids_DescrLogCategoryCalendarObj { get { return new ATResourceString("UserPresence", "ids_descrLogCategoryCalendar"); } }
        /// <summary>
        /// The key starts "ids_err_" in lowercase while the member starts Ids_Err_. It takes four
        /// arguments, forwarded in order to Format or to the constructor.
        /// </summary>
        public static string Ids_Err_MAPIMethodFailed(object arg0, object arg1, object arg2, object arg3) { return ATResourceServices.Format("UserPresence", "ids_err_MAPIMethodFailed", arg0, arg1, arg2, arg3); } 
        public static ATResourceString Ids_Err_MAPIMethodFailedObj(object arg0, object arg1, object arg2, object arg3) { return new ATResourceString("UserPresence", "ids_err_MAPIMethodFailed", arg0, arg1, arg2, arg3); }
        /// <summary>
        /// This takes one argument, forwarded to Format.
        /// </summary>
        public static string Ids_CalendarSync_FailedConnectToProcess(object arg0) { return ATResourceServices.Format("UserPresence", "ids_CalendarSync_FailedConnectToProcess", arg0); } 
        public static ATResourceString Ids_CalendarSync_FailedConnectToProcessObj(object arg0) { return new ATResourceString("UserPresence", "ids_CalendarSync_FailedConnectToProcess", arg0); }
        /// <summary>
        /// This key has no argument, like the module display name key.
        /// </summary>
        public static string Ids_ModuleDescription { get { return ATResourceServices.GetString("UserPresence", "ids_ModuleDescription"); } }
        public static ATResourceString Ids_ModuleDescriptionObj { get { return new ATResourceString("UserPresence", "ids_ModuleDescription"); } }
        /// <summary>
        /// Both members of this pair are fixed properties, because the key takes no arguments.
        /// </summary>
        public static string Ids_BlockedText { get { return ATResourceServices.GetString("UserPresence", "ids_BlockedText"); } }
        public static ATResourceString Ids_BlockedTextObj { get { return new ATResourceString("UserPresence", "ids_BlockedText"); } }
        /// <summary>
        /// This is the last fixed key in the class. Like the others, it performs its lookup each
        /// time it is read.
        /// </summary>
        public static string Ids_MsTeamsStatusText { get { return ATResourceServices.GetString("UserPresence", "ids_MsTeamsStatusText"); } }
        public static ATResourceString Ids_MsTeamsStatusTextObj { get { return new ATResourceString("UserPresence", "ids_MsTeamsStatusText"); } }
    }
}
