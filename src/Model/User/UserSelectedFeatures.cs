/*
 * Tracks, per program and per locale, whether the selection came from defaults or from the user.
 * The selected entries known to the ProductDefinition are mirrored into two observable lists that
 * ProductsManifest.GetInstallFiles reads. The choices, the architecture and up to three version
 * ids are persisted in UserConfig.xml in the install folder. UpdateSelectedFeaturesBasedOnLicense
 * only fills in or promotes entries, and keeps those that are UserUnselected. So selections loaded
 * by LoadSelectedFeatures beforehand survive it. Every change path except ForceProgramSelected
 * ends in UpdateCollections, which resyncs the lists.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Xml.Linq;

namespace Fine.Proxima.GuiTest.Model.User
{
    /// <summary>
    /// Class for managing users choice of custom product features
    /// </summary>
    class UserSelectedFeatures
    {
        /// <summary>
        /// The settings file name is relative to the install folder. Load, Save and Uninstall all
        /// combine it with the folder they are given.
        /// </summary>
        private const string FileName = "UserConfig.xml";

        /// <summary>
        /// Used to filter selections down to programs and locales the product actually has. It also
        /// supplies the product name when saving.
        /// </summary>
        internal readonly ProductDefinition ProductDefinition;

        /// <summary>
        /// Defaults to X64 and is replaced only by a recognised architecture from the settings
        /// file.
        /// </summary>
        public Product.ProductArchitecture UserSelectedArchitecture { get; set; }
        public string CurrentVersionId { get; set; }
        public string PreviousVersionId { get; set; }
        public string FutureVersionId { get; set; }

        /// <summary>
        /// Indicates if given feature is selected by user
        /// </summary>
        public enum FeatureSelectState
        {
            /// <summary>
            /// The feature is unknown
            /// </summary>
            Unknown = 0,

            /// <summary>
            /// The feature is default selected
            /// </summary>
            DefaultSelected = 1,

            /// <summary>
            /// The feature is default unselected
            /// </summary>
            DefaultUnselected = 2,

            /// <summary>
            /// The feature is selected by user
            /// </summary>
            UserSelected = 3,

            /// <summary>
            /// The feature is unselected by user
            /// </summary>
            UserUnselected = 4
        };

        /// <summary>
        /// Table containing user preferences 
        /// </summary>
        protected Dictionary<string, FeatureSelectState> ProgramSelection = new Dictionary<string, FeatureSelectState>();

        /// <summary>
        /// Program features selected 
        /// </summary>
        public ObservableCollection<string> SelectedProgramsList = new ObservableCollection<string>();

        /// <summary>
        /// Table containing user preferences for locale preferences
        /// </summary>
        protected Dictionary<string, FeatureSelectState> LocaleSelection = new Dictionary<string, FeatureSelectState>();

        /// <summary>
        /// Locale preferences selected
        /// </summary>
        public ObservableCollection<string> SelectedLocalesList = new ObservableCollection<string>();

        /// <summary>
        /// No file is read here, so all selections start empty until they are loaded or defaulted.
        /// </summary>
        internal UserSelectedFeatures(ProductDefinition product)
        {
            ProductDefinition = product;

            UserSelectedArchitecture = Product.ProductArchitecture.X64;
            CurrentVersionId = null;
            PreviousVersionId = null;
        }

        /// <summary>
        /// Marks the program as selected by user
        /// </summary>
        /// <param name="program">Name of the program</param>
        internal void ForceProgramSelected(string program)
        {

            // A program with no entry counts as Unknown, which is not selected.
            if (!ProgramSelection.TryGetValue(program, out var state))
            {
                state = FeatureSelectState.Unknown;
            }

            ProgramSelection[program] = FeatureSelectState.UserSelected;

            // The program is appended directly, without rebuilding the lists and without checking
            // that the product has it. It is skipped only when already selected, so it is not
            // listed twice.
            if ((state != FeatureSelectState.DefaultSelected) &&
               (state != FeatureSelectState.UserSelected))
            {
                SelectedProgramsList.Add(program);
            }
        }

        /// <summary>
        /// Indicates if specified program has been selected
        /// </summary>
        /// <param name="program">Name of program</param>
        /// <returns>True if the program has been selected</returns>
        public bool IsProgramSelected(string program)
        {
            // Programs with no entry, or with an Unknown, DefaultUnselected or UserUnselected
            // state, report false.
            if (ProgramSelection.TryGetValue(program, out var state))
            {
                return (state == FeatureSelectState.DefaultSelected) ||
                    (state == FeatureSelectState.UserSelected);
            }
            return false;
        }

        /// <summary>
        /// Indicates if specified locale has been selected
        /// </summary>
        /// <param name="locale">Name of locale</param>
        /// <returns>True if the locale has been selected</returns>
        internal bool IsLocaleSelected(string locale)
        {
            if (LocaleSelection.TryGetValue(locale, out var state))
            {
                return (state == FeatureSelectState.DefaultSelected) ||
                    (state == FeatureSelectState.UserSelected);
            }
            return false;
        }

        /// <summary>
        /// Updates the user selection based on the new state.
        /// </summary>
        /// <param name="item">The program item.</param>
        internal void UpdateSelection(bool isDemoversion, ProgramItem item)
        {
            // Selected items become UserSelected when item.IsDemoversion is true and isDemoversion
            // is false, and DefaultSelected otherwise. Unselected items become DefaultUnselected
            // in that same case and UserUnselected otherwise. DefaultUnselected is not saved, so
            // that choice is forgotten after a reload.
            FeatureSelectState state;
            if (item.IsSelected)
            {
                if (item.IsDemoversion && !isDemoversion)
                {
                    state = FeatureSelectState.UserSelected;
                }
                else
                {
                    state = FeatureSelectState.DefaultSelected;
                }
            }
            else
            {
                if (!item.IsDemoversion || isDemoversion)
                {
                    state = FeatureSelectState.UserUnselected;
                }
                else
                {
                    state = FeatureSelectState.DefaultUnselected;
                }
            }

            // The entry is keyed by item.Id. Re-selecting overwrites the previous state.
            ProgramSelection[item.Id] = state;
            UpdateCollections();
        }

        /// <summary>
        /// Updates the user selection based on the new state.
        /// </summary>
        /// <param name="item">The locale item.</param>
        internal void UpdateSelection(LocaleItem item)
        {
            FeatureSelectState state;
            if (item.IsSelected)
            {
                state = FeatureSelectState.UserSelected;
            }
            else
            {
                state = FeatureSelectState.UserUnselected;
            }

            // Locale changes are always recorded as the user's own, so
            // UpdateSelectedFeaturesBasedOnLicense will not override a user-selected locale.
            LocaleSelection[item.Id] = state;
            UpdateCollections();
        }

        /// <summary>
        /// Syncs col to the contents of list in place. Items present in both keep their position.
        /// Missing ones are removed, and new ones are appended. For example, col [A,B,C] with list
        /// [C,D] removes B and A, then adds D, giving [C,D]. Duplicates in list are collapsed by
        /// the dictionary.
        /// </summary>
        protected void UpdateObservableCollection<T>(ObservableCollection<T> col, List<T> list)
        {
            //Add missing elements
            var dic = new Dictionary<T, bool>();
            foreach (var val in list)
                dic[val] = false;

            // Indices are gathered first and removed from the highest down, so earlier removals do
            // not shift the positions still to be removed.
            var remIndexList = new List<int>();


            for (int i = 0; i < col.Count; i++)
            {
                var val = col[i];
                if (!dic.ContainsKey(val))
                    remIndexList.Add(i);
                else
                    dic[val] = true;
            }

            //Remove obsolete elements
            for (int i = remIndexList.Count - 1; 0 <= i; i--)
                col.RemoveAt(remIndexList[i]);

            // Entries still false were in list but not in col, so they are added.
            foreach (var p in dic)
                if(!p.Value)
                    col.Add(p.Key);
        }

        /// <summary>
        /// Only DefaultSelected and UserSelected entries that the ProductDefinition recognises
        /// reach the lists. Stale ids from an old settings file stay in the dictionaries but are
        /// hidden.
        /// </summary>
        protected void UpdateCollections()
        {
            var selprog = new List<string>();
            foreach (var p in ProgramSelection)
            {
                if ((p.Value == FeatureSelectState.DefaultSelected) ||
                    (p.Value == FeatureSelectState.UserSelected))
                {
                    if (ProductDefinition.HasProgram(p.Key))
                    {
                        selprog.Add(p.Key);
                    }
                }
            }
            UpdateObservableCollection<string>(SelectedProgramsList, selprog);
            
            // Reusing the list is fine because UpdateObservableCollection copies its contents and
            // keeps no reference.
            selprog.Clear();
            foreach (var p in LocaleSelection)
            {
                if ((p.Value == FeatureSelectState.DefaultSelected) ||
                   (p.Value == FeatureSelectState.UserSelected))
                {
                    if (ProductDefinition.HasLocale(p.Key))
                    {
                        selprog.Add(p.Key);
                    }
                }
            }
            UpdateObservableCollection<string>(SelectedLocalesList, selprog);
        }

        /// <summary>
        /// Loads previously saved user selection
        /// </summary>
        /// <param name="installPath">The install path.</param>
        public void LoadSelectedFeatures(string installPath)
        {
            // Any failure, such as a missing file or malformed XML, is swallowed. Values read
            // before the failure remain, and the lists are still rebuilt at the end.
            try
            {
                var doc = XDocument.Load(Path.Combine(installPath, FileName));
                var root = doc.Root;
                
                // A missing attribute parses as Unknown and leaves the current architecture
                // unchanged.
                var arch = Product.ProductArchitectureHelper.ParseProductArchitecture(root.Attribute("Architecture")?.Value);
                if(arch != Product.ProductArchitecture.Unknown)
                    UserSelectedArchitecture = arch;

                var versionid = root.Attribute("CurrentVersion")?.Value;
                // A version id is accepted only when a folder of that name exists under the
                // install path, so ids of removed versions are dropped.
                if (!string.IsNullOrEmpty(versionid) && Directory.Exists(Path.Combine(installPath, versionid)))
                {
                    CurrentVersionId = versionid;
                }

                versionid = root.Attribute("PreviousVersion")?.Value;
                if (!string.IsNullOrEmpty(versionid) && Directory.Exists(Path.Combine(installPath, versionid)))
                {
                    PreviousVersionId = versionid;
                }

                versionid = root.Attribute("FutureVersion")?.Value;
                if (!string.IsNullOrEmpty(versionid) && Directory.Exists(Path.Combine(installPath, versionid)))
                {
                    FutureVersionId = versionid;
                }

                // A previous version equal to the current one is discarded, since it would be the
                // same folder.
                if(string.Equals(CurrentVersionId, PreviousVersionId))
                {
                    PreviousVersionId = null;
                }

                //nacitani zvolenych programu
                foreach (var item in root.Elements("ProgramSelection"))
                {
                    // Entries with missing attributes or an unrecognised state are skipped. Valid
                    // ones overwrite any existing state for that id.
                    if (LoadSelectionData(item, out string itemId, out FeatureSelectState state))
                    {
                        ProgramSelection[itemId] = state;
                    }
                }

                //nacitani jazyku
                foreach (var item in root.Elements("LocaleSelection"))
                {
                    if (LoadSelectionData(item, out string itemId, out FeatureSelectState state))
                    {
                        LocaleSelection[itemId] = state;
                    }
                }
            }
            catch 
            {
            }

            UpdateCollections();
        }

        /// <summary>
        /// Saves the current user selection
        /// </summary>
        /// <param name="installPath">The install path.</param>
        public void SaveSelectedFeatures(string installPath)
        {
            // Architecture is written via the enum's ToString, for example "X64", which
            // ParseProductArchitecture reads back. Product is written but not read when loading.
            var xdoc = new XDocument(
                    new XElement("UserConfig",
                        new XAttribute("Product", ProductDefinition.DisplayName),
                        new XAttribute("Architecture", UserSelectedArchitecture)
                    )
                );

            //ulozeni programu
            var xroot = xdoc.Root;
            // Empty version ids are left out, which the loader treats the same as absent.
            if (!string.IsNullOrEmpty(CurrentVersionId))
            {
                xroot.Add(new XAttribute("CurrentVersion", CurrentVersionId));
            }
            if (!string.IsNullOrEmpty(PreviousVersionId))
            {
                xroot.Add(new XAttribute("PreviousVersion", PreviousVersionId));
            }
            if (!string.IsNullOrEmpty(FutureVersionId))
            {
                xroot.Add(new XAttribute("FutureVersion", FutureVersionId));
            }

            // CreateSelectionElement returns null for Unknown and DefaultUnselected, so only the
            // three states the loader accepts are written.
            foreach (var v in ProgramSelection)
            {
                var el = CreateSelectionElement("ProgramSelection", v.Key, v.Value);
                if(el != null)
                    xroot.Add(el);
            }

            foreach (var v in LocaleSelection)
            {
                var el = CreateSelectionElement("LocaleSelection", v.Key, v.Value);
                if (el != null)
                    xroot.Add(el);
            }

            var filepath = Path.Combine(installPath, FileName);

            // Exceptions here, such as an inaccessible folder, propagate to the caller, unlike
            // loading.
            xdoc.Save(filepath);

        }

        /// <summary>
        /// The state names must match the strings LoadSelectionData accepts.
        /// </summary>
        private XElement CreateSelectionElement(string type, string id, FeatureSelectState state)
        {
            string strstate;

            switch (state)
            {
                case FeatureSelectState.UserSelected:
                    strstate = "UserSelected";
                    break;
                case FeatureSelectState.UserUnselected:
                    strstate = "UserUnselected";
                    break;
                case FeatureSelectState.DefaultSelected:
                    strstate = "DefaultSelected";
                    break;
                default:
                    return null;
            }

            return new XElement(type,
                new XAttribute("Id", id),
                new XAttribute("State", strstate)
            );
        }

        /// <summary>
        /// State names are matched ignoring case. On failure, id is null and state is Unknown.
        /// </summary>
        private bool LoadSelectionData(XElement xElement, out string id, out FeatureSelectState state)
        {
            var xid = xElement.Attribute("Id");
            var xstate = xElement.Attribute("State");
            if ((xid != null) && (xstate != null))
            {
                id = xid.Value;

                var val = xstate.Value;

                if(string.Equals(val, "DefaultSelected", StringComparison.OrdinalIgnoreCase))
                {
                    state = FeatureSelectState.DefaultSelected;
                    return true;
                }
                if (string.Equals(val, "UserSelected", StringComparison.OrdinalIgnoreCase))
                {
                    state = FeatureSelectState.UserSelected;
                    return true;
                }
                if (string.Equals(val, "UserUnselected", StringComparison.OrdinalIgnoreCase))
                {
                    state = FeatureSelectState.UserUnselected;
                    return true;
                }
            }
            id = null;
            state = FeatureSelectState.Unknown;
            return false;
        }

        /// <summary>
        /// Initialize the selected list based on the license
        /// </summary>
        /// <param name="preferedPrograms">List of programs with the highest priority</param>
        internal void UpdateSelectedFeaturesBasedOnLicense(IList<string> preferedPrograms)
        {
            //v ramci defaultniho nastaveni se dle licence nastavi zakladni rucne
            //vybrane programy

            foreach (var prog in preferedPrograms)
            {
                // Preferred programs the product lacks are ignored. The rest become
                // DefaultSelected unless the user unselected them, so even a UserSelected entry is
                // relabelled as a default.
                if (ProductDefinition.HasProgram(prog))
                {
                    if (ProgramSelection.TryGetValue(prog, out var state))
                    {
                        if (state != FeatureSelectState.UserUnselected)
                        {
                            ProgramSelection[prog] = FeatureSelectState.DefaultSelected;
                        }
                    }
                    else
                    {
                        ProgramSelection[prog] = FeatureSelectState.DefaultSelected;
                    }
                }
            }

            //v pripade dohravani licence se zakladni preferovane programy pripojij k uzivatelskemu vyberu
            foreach (var prog in ProductDefinition.GetPrograms())
            {
                // Every other program of the product gets an explicit DefaultUnselected entry,
                // while existing entries are left as they are.
                if (!ProgramSelection.TryGetValue(prog.Id, out _))
                {
                    ProgramSelection[prog.Id] = FeatureSelectState.DefaultUnselected;
                }
            }

            //zjisteni aktualniho locale
            var ccname = "EN";
            // The locale code is the UI culture's two-letter language in upper case, with
            // exceptions for en-US (US), pt-BR (BR) and Chinese (CH). It is used only if the
            // product has that locale. Slovak falls back to CS when available. Otherwise EN is
            // used, even if the product lacks it, in which case UpdateCollections hides it. For
            // example, de-AT gives DE, or EN if the product has no DE.
            var cc = System.Globalization.CultureInfo.CurrentUICulture;
            if (cc != null)
            {
                var ll = cc.TwoLetterISOLanguageName.ToUpperInvariant();
                if (string.Equals(cc.Name, "en-US", StringComparison.OrdinalIgnoreCase))
                    ll = "US";
                if (string.Equals(cc.Name, "pt-BR", StringComparison.OrdinalIgnoreCase))
                    ll = "BR";
                if (string.Equals(ll, "ZH"))
                    ll = "CH";

                if (ProductDefinition.HasLocale(ll))
                {
                    ccname = ll;
                }
                else if (string.Equals(ll, "SK", StringComparison.OrdinalIgnoreCase) && ProductDefinition.HasLocale("CS"))
                {
                    ccname = "CS";
                }
            }

            // Counted before anything changes, so the default pick below depends only on the
            // existing choices.
            int userSelectedLocaleCount = 0;
            int defaultSelectedLocaleCount = 0;
            foreach (var p in LocaleSelection)
            {
                if (p.Value == FeatureSelectState.UserSelected)
                    userSelectedLocaleCount++;
                if (p.Value == FeatureSelectState.DefaultSelected)
                    defaultSelectedLocaleCount++;
            }

            //je nutne alesp neco vybrat
            if (userSelectedLocaleCount == 0)
            {
                if (LocaleSelection.TryGetValue(ccname, out var state))
                {
                    // When the user has selected no locale, the current-culture locale becomes
                    // DefaultSelected. If the user explicitly unselected it, this happens only
                    // when no other locale is default-selected, so at least one locale stays
                    // selected.
                    if ((defaultSelectedLocaleCount == 0) ||
                        (state != FeatureSelectState.UserUnselected))
                    {
                        LocaleSelection[ccname] = FeatureSelectState.DefaultSelected;
                    }
                }
                else
                {
                    LocaleSelection[ccname] = FeatureSelectState.DefaultSelected;
                }
            }

            // Every remaining locale of the product gets an explicit DefaultUnselected entry,
            // while existing entries keep their state.
            foreach (var loc in ProductDefinition.GetLocales())
            {
                if (!LocaleSelection.TryGetValue(loc.Id, out var state))
                {
                    LocaleSelection[loc.Id] = FeatureSelectState.DefaultUnselected;
                }
            }

            UpdateCollections();
        }

        /// <summary>
        /// Sets the new version ids after finishing the main part of the installer
        /// </summary>
        /// <param name="currentManifestVersion">Version id of the installed manifest</param>
        internal void SetNewVersion(string currentManifestVersion)
        {
            // Shifts versions only when the installed one differs. For example, Current A,
            // Previous null and Future B, after SetNewVersion("B"), become Previous A, Current B
            // and Future null. Calling it again with B changes nothing.
            if(!string.Equals(currentManifestVersion, CurrentVersionId, StringComparison.Ordinal))
            {
                PreviousVersionId = CurrentVersionId;
                CurrentVersionId = currentManifestVersion;
            }
            
            // A future id that is now current or previous is cleared, so each id is held at most
            // once.
            if(string.Equals(CurrentVersionId, FutureVersionId, StringComparison.Ordinal))
            {
                FutureVersionId = null;
            }
            if(string.Equals(PreviousVersionId, FutureVersionId, StringComparison.Ordinal))
            {
                FutureVersionId = null;
            }
        }

        /// <summary>
        /// Only the settings file is deleted. The in-memory selections and version ids are left
        /// unchanged.
        /// </summary>
        internal void Uninstall(string productFolder)
        {
            var uc = new FileInfo(Path.Combine(productFolder, UserSelectedFeatures.FileName));
            if (uc.Exists)
            {
                uc.Delete();
            }
        }

        /// <summary>
        /// Indicates if the given version id is used by us
        /// </summary>
        /// <param name="verid">Version id</param>
        /// <returns>True if the version id is the previous, current or future version</returns>
        internal bool IsKnownVersion(string verid)
        {
            // The match is exact and ordinal. A null verid matches whenever any of the three ids
            // is unset.
            if(string.Equals(PreviousVersionId, verid, StringComparison.Ordinal))
                return true;
            if (string.Equals(CurrentVersionId, verid, StringComparison.Ordinal))
                return true;
            if (string.Equals(FutureVersionId, verid, StringComparison.Ordinal))
                return true;
            
            return false;
        }


    }
}
