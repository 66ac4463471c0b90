/*
 * Builds the UI text for one language from an embedded Localization.xml. Each Text element
 * supplies an id and per-language child elements; the chosen language is used, English fills gaps,
 * and otherwise the id itself is used. Every public string property is then set by reflection from
 * the entry whose id equals its name, or to its own name if there is none. Ids beginning with
 * "LangName_" also feed a lookup of language display names. Any failure while loading the XML sets
 * all string properties to their names.
 */
using Fine.Proxima.GuiTest.Model.Machine;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Xml.Linq;

namespace Fine.Proxima.GuiTest.GUI
{
    /// <summary>
    /// Every value is set once in the constructor, since the setters are private.
    /// </summary>
    internal class UILocalization
    {
        /// <summary>
        /// LangCode and LangTitle are set by the same reflection pass as the other strings, from
        /// XML ids "LangCode" and "LangTitle". The lang argument is not stored here.
        /// </summary>
        public string LangCode { get; private set; }
        public string LangTitle { get; private set; }
        /// <summary>
        /// Not a string, so the reflection pass skips it. It is null when the language image cannot
        /// be loaded.
        /// </summary>
        public System.Windows.Media.Imaging.BitmapSource LangIcon { get; private set; }

        public string WindowTitle { get; private set; }

        public string Login_Title { get; private set; }
        public string Login_Email { get; private set; }
        public string Login_Password { get; private set; }
        public string Login_Remmember { get; private set; }
        public string Login_LoginBtn { get; private set; }
        public string Login_LoginProgress { get; private set; }
        public string Login_LoginBadPassword { get; private set; }
        public string Login_LoginBadPermanent { get; private set; }
        public string Login_LoginFailed { get; private set; }
        public string Login_AnonymousProgress { get; private set; }
        public string Login_SelfUpdateProgress { get; private set; }
        public string Login_Anonymous { get; private set; }
        public string Login_InfoText1 { get; private set; }
        public string Login_InfoText2_ForgottenPassword { get; private set; }
        public string Login_InfoText3_ContactUs { get; private set; }
        public string Login_InfoText4 { get; private set; }

        public string Demoversion { get; private set; }

        public string ProductStatus_Info_LicensedAvailable { get; private set; }
        public string ProductStatus_Info_LicensedInstalledCurrent { get; private set; }
        public string ProductStatus_Info_LicensedInstalledOutdated { get; private set; }
        public string ProductStatus_Info_DemoversionAvailable { get; private set; }
        public string ProductStatus_Info_DemoversionInstalledCurrent { get; private set; }
        public string ProductStatus_Info_DemoversionInstalledOutdated { get; private set; }
        public string ProductStatus_Info_SelectedFeatures { get; private set; }
        public string ProductStatus_Info_SelectedHelpLanguages { get; private set; }
        public string ProductStatus_Action_Features { get; private set; }
        public string ProductStatus_Action_ConfigureInstall { get; private set; }
        public string ProductStatus_Action_InstallService { get; private set; }
        public string ProductStatus_Action_RemoveService {  get; private set; }
        public string ProductStatus_Action_CreateOffline { get; private set; }
        public string ProductStatus_Action_RevertUpdate { get; private set; }
        public string ProductStatus_Action_Install { get; private set; }
        public string ProductStatus_Action_Update { get; private set; }
        public string ProductStatus_Action_Modify { get; private set; }
        public string ProductStatus_Action_Repair { get; private set; }
        public string ProductStatus_Action_Remove { get; private set; }

        public string ProductFeatures_Title_Programs { get; private set; }
        public string ProductFeatures_Title_Help { get; private set; }
        public string ProductFeatures_Error_NoProgram { get; private set; }
        public string ProductFeatures_Error_NoHelp { get; private set; }
        public string ProductFeatures_Action_Confirm { get; private set; }
        public string ProductFeatures_Action_Cancel { get; private set; }

        public string InstallConfig_Title { get; private set; }
        public string InstallConfig_Param_Path { get; private set; }
        public string InstallConfig_Param_Architecture {  get; private set; }
        public string InstallConfig_Architecture_x86_32 { get; private set; }
        public string InstallConfig_Architecture_x86_64 { get; private set; }
        public string InstallConfig_Error_PathInvalid { get; private set; }
        public string InstallConfig_Error_PathNotWritable { get; private set; }
        public string InstallConfig_Error_PathNoFreeSpace { get; private set; }
        public string InstallConfig_Action_Confirm { get; private set; }
        public string InstallConfig_Action_Cancel { get; private set; }

        public string ProgressInfo_Title_ProductInstall { get; private set; }
        public string ProgressInfo_Title_ProductUpdate { get; private set; }
        public string ProgressInfo_Title_ProductRepair { get; private set; }
        public string ProgressInfo_Title_ProductModify { get; private set; }
        public string ProgressInfo_Title_ProductRemoval { get; private set; }
        public string ProgressInfo_Title_ServiceInstall { get; private set; }
        public string ProgressInfo_Title_ServiceRemoval { get; private set; }
        public string ProgressInfo_Info_InstallMaterials { get; private set; }
        public string ProgressInfo_Info_RemovalMaterials { get; private set; }
        public string ProgressInfo_Link_VideosTutorials { get; private set; }
        public string ProgressInfo_Link_EngineeringManuals { get; private set; }
        public string ProgressInfo_Link_OnlineHelp { get; private set; }
        public string ProgressInfo_Link_ProductPage { get; private set; }
        public string ProgressInfo_Link_OnlineShop { get; private set; }
        public string ProgressInfo_Action_Abort { get; private set; }

        public string ProgressResult_Title_ProductInstallOk { get; private set; }
        public string ProgressResult_Title_ProductInstallFail { get; private set; }
        public string ProgressResult_Title_ProductInstallAbort { get; private set; }
        public string ProgressResult_Title_ProductRemovalOk { get; private set; }
        public string ProgressResult_Title_ProductRemovalFail { get; private set; }
        public string ProgressResult_Title_ServiceInstallOk { get; private set; }
        public string ProgressResult_Title_ServiceInstallFail { get; private set; }
        public string ProgressResult_Title_ServiceInstallAbort { get; private set; }
        public string ProgressInfo_Info_Materials { get; private set; }
        public string ProgressInfo_Info_RunInstructions { get; private set; }
        public string ProgressInfo_Info_Support { get; private set; }
        public string ProgressResult_Action_Close { get; private set; }


        public string Footer_LicenseNumber { get; private set; }
        public string Footer_CustomerNumber { get; private set; }
        public string Footer_Login { get; private set; }
        public string Footer_Logout { get; private set; }

        public string Shortcut_ProductUpdate { get; private set; }
        public string Shortcut_FineLicensingService {  get; private set; }

        /// <summary>
        /// Keys are the id text after "LangName_", with the case used in the XML.
        /// </summary>
        Dictionary<string, string> LocaleNames = new Dictionary<string, string>();

        public string GetLocaleName(string id)
        {
            string name;
            // Lookup lowercases the id, so a key such as "CS" in the XML is never found. A null id
            // throws. An unknown id is returned unchanged, e.g. "xx" gives "xx".
            if (!LocaleNames.TryGetValue(id.ToLowerInvariant(), out name))
            {
                name = id;
            }
            return name;
        }

        internal UILocalization(string lang)
        {
            // Icon
            string packLangIcon = "/Resources/lang_" + lang + ".png";
            // Any failure creating the image is swallowed, leaving LangIcon null.
            try
            {
                this.LangIcon = new BitmapImage(new Uri("pack://application:,,," + packLangIcon, UriKind.Absolute));
            }
            catch
            {

            }

            // Properties
            string packResources = "/Resources/Localization.xml";
            try
            {
                // A missing resource or malformed XML throws and lands in the catch below.
                var xDocument = XDocument.Load(Application.GetResourceStream(new Uri(packResources, UriKind.Relative)).Stream);
                var d = new Dictionary<string, string>();
                foreach (var item in xDocument.Root.Elements("Text"))
                {
                    string id = item.Attribute("Id").Value;
                    // Starting from the id means an entry with neither an "en" nor a lang child
                    // resolves to its own id.
                    string defval = id;
                    string value = null;
                    foreach (var subitem in item.Elements())
                    {
                        string subId = subitem.Name.LocalName;
                        var r = subitem.CreateReader();
                        r.MoveToContent();
                        // ReadInnerXml keeps nested markup as text: a child "<cs>a <b>x</b></cs>"
                        // yields "a <b>x</b>".
                        string xml = r.ReadInnerXml();
                        if (subId.Equals("en", StringComparison.Ordinal)) defval = xml;
                        // Element names must match lang exactly, case included. With lang "en"
                        // both checks hit the same element.
                        if (subId.Equals(lang, StringComparison.Ordinal)) value = xml;
                    }
                    if (value == null)
                    {
                        value = defval; // use EN as default
                        // On a dev machine, one message box appears per missing entry.
                        if (MachineInfo.Instance.IsDevMachine)
                        {
                            MessageBox.Show("Missing translation " + id + " for " + lang);
                        }
                    }
                    if (id.StartsWith("LangName_", StringComparison.Ordinal))
                    {
                        // 9 is the length of "LangName_", so "LangName_de" gives key "de".
                        string akey = id.Substring(9);
                        // A repeated LangName_ key throws here, as a repeated id does at d.Add.
                        // Either one sends the whole load to the catch.
                        LocaleNames.Add(akey, value);
                    }
                    d.Add(id, value);
                }
                // Only string-typed properties are touched. The private setters are reached
                // through reflection.
                foreach (var prop in this.GetType().GetProperties())
                {
                    if (prop.PropertyType == typeof(string))
                    {
                        if (d.TryGetValue(prop.Name, out string value))
                        {
                            prop.SetValue(this, value);
                        }
                        else
                        {
                            if (MachineInfo.Instance.IsDevMachine)
                            {
                                MessageBox.Show("Missing translation " + prop.Name);
                            }
                            // A property with no XML entry shows its own name, e.g. Footer_Login
                            // displays "Footer_Login".
                            prop.SetValue(this, prop.Name);
                        }
                    }
                }
            }
            catch
            {
                // When error occured, use all keys
                foreach (var prop in this.GetType().GetProperties())
                {
                    // Values assigned before the failure are overwritten too. LocaleNames keeps
                    // whatever entries were added before the exception.
                    if (prop.PropertyType == typeof(string))
                    {
                        prop.SetValue(this, prop.Name);
                    }
                }
            }
        }
    }
}
