/*
 * Builds the app's navigation menu as a top list and a bottom list from the current tool and the
 * settings, and rebuilds both whenever the tool or its state changes. The constructor builds the
 * menus once, then subscribes to the tool service's CurrentToolChanged and to the current tool's
 * StateChanged. Those handlers move the StateChanged subscription from the old tool to the new one
 * and call ChangeActivePages with a page to open. Each rebuild clears and refills the same two
 * lists and then raises ActivePagesChanged, so listeners re-read the lists through GetTopMenuItems
 * and GetBottomMenuItems.
 */
using Eldatix.Mitedor.BrameNia.Blazor.Components.Navigation;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.Configuration;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.NavMenu;

internal class ActivePageProvider : IActivePageProvider, IDisposable
{
    /// <summary>
    /// Top-menu pages for each ToolTypeId, shown only while that tool is Ready. The first link in a
    /// list is also the page opened when such a tool becomes Ready; for the first key that is
    /// "liveview_innerdiameter", for the second "toolStatusChecker".
    /// </summary>
    private static readonly Dictionary<Guid, IList<INavMenuItem>> allToolPages = new Dictionary<Guid, IList<INavMenuItem>>
    {
        {
            Guid.Parse("7e0ccbab-011c-4635-99ae-3417c40a6bdb"),
            new List<INavMenuItem>
            {
                new NavMenuLink("PageTitle_LiveView", "efficiency", "liveview_innerdiameter"),
                new NavMenuLink("PageTitle_ToolSetup", "level", "toolsetup"),
                new NavMenuLink("PageTitle_Reference", "area_chart", "liveReference")
            }
        },
        {
            Guid.Parse("53eb5615-ab92-409a-8812-c04c9622cebc"),
            new List<INavMenuItem>
            {                
                new NavMenuLink("PageTitle_ToolCheck", "bobben_lg", "toolStatusChecker"),
                new NavMenuLink("PageTitle_ToolSetup", "level", "toolsetup")                
            }
        },
        {
            Guid.Parse("ddccd7cf-a847-4b54-b228-a572166871d7"),
            new List<INavMenuItem>
            {
                new NavMenuLink("PageTitle_LiveView", "efficiency", "liveview_outerdiameter"),
                new NavMenuLink("PageTitle_Reference", "area_chart", "liveReference"),
            }
        },
    };

    /// <summary>
    /// Settings pages for each ToolTypeId. The second key maps to an empty list, so for that tool
    /// ChangeActivePages shows the placeholder entry instead.
    /// </summary>
    private static readonly Dictionary<Guid, IList<INavMenuItem>> allToolSettingsPages = new Dictionary<Guid, IList<INavMenuItem>>
    {
        {
            Guid.Parse("7e0ccbab-011c-4635-99ae-3417c40a6bdb"),
            new List<INavMenuItem>
            {
                new NavMenuLink("Common_ToolSettings_Title", "tool", "settings/tools/silenttools"),
            }
        },
        {
            Guid.Parse("53eb5615-ab92-409a-8812-c04c9622cebc"),
            new List<INavMenuItem>
            {
               
            }
        },
        {
            Guid.Parse("ddccd7cf-a847-4b54-b228-a572166871d7"),
            new List<INavMenuItem>
            {
                new NavMenuLink("Common_ToolSettings_Title", "tool", "settings/tools/ctplus"),
            }
        }
    };

    /// <summary>
    /// Both lists are kept for the life of the instance and are cleared and refilled by every
    /// rebuild rather than replaced.
    /// </summary>
    private readonly List<INavMenuItem> topMenuItems = new List<INavMenuItem>();
    private readonly List<INavMenuItem> bottomMenuItems = new List<INavMenuItem>();
    
    private readonly ICurrentToolService currentToolService;
    private readonly ISettingsManager settingsManager;

    /// <summary>
    /// Both services are required. A null argument throws ArgumentNullException before any menu is
    /// built.
    /// </summary>
    public ActivePageProvider(ISettingsManager settingsManager, ICurrentToolService currentToolService)
    {
        this.currentToolService = currentToolService ?? throw new ArgumentNullException(nameof(currentToolService));
        this.settingsManager = settingsManager ?? throw new ArgumentNullException(nameof(settingsManager));

        // The first build runs before this instance is returned, so no handler can be attached to
        // ActivePagesChanged yet. Callers get this first state by reading the lists directly.
        ChangeActivePages();

        if (this.currentToolService != null)
        {
            this.currentToolService.CurrentToolChanged += OnToolChanged;
            if (this.currentToolService.CurrentTool != null)
            {
                // Only the tool present at construction is hooked here. Tools that arrive later
                // are hooked in OnToolChanged.
                this.currentToolService.CurrentTool.StateChanged += OnStateChanged;
            }
        }
    }

    /// <summary>
    /// navigateTo is not used to build the menus. It is only passed on unchanged in the event args,
    /// and its default is an empty string.
    /// </summary>
    public void ChangeActivePages(string navigateTo = "")
    {
        // Settings are read again on every rebuild, so a changed flag only shows up in the menus
        // at the next rebuild.
        var machineSettings = settingsManager.GetSettings<ExternalConnectivitySettings>();
        var developmentSettings = settingsManager.GetCombinedReadOnlySettings<DevelopmentSettings>();
        var blobFileConnectivity = settingsManager.GetCombinedReadOnlySettings<AzureCutFileSyncSettings>();

        topMenuItems.Clear();
        topMenuItems.Add(new NavMenuLink("PageTitle_News", "newspaper", string.Empty));

        IList<INavMenuItem> toolPages;
        // The tool pages need a current tool, the Ready state and a table entry for its
        // ToolTypeId; a null id is looked up as Guid.Empty. If any of these fails, the Connect
        // link takes the place of the tool pages.
        if (currentToolService.CurrentTool != null && currentToolService.CurrentTool.State == ToolRepresentationState.Ready 
            && allToolPages.TryGetValue(currentToolService.CurrentTool.Information.ToolTypeId ?? Guid.Empty, out toolPages))
        {
            topMenuItems.AddRange(toolPages);
        }
        else
        {
            topMenuItems.Add(new NavMenuLink("Button_Connect", "link", "connect"));
        }
        
        // The top order is fixed: News, then the tool pages or Connect, then Report, Machine if
        // machine connectivity is enabled, ThreePass, and then the development-only entries below.
        topMenuItems.Add(new NavMenuLink("PageTitle_Report", "receipt", "reportpage"));
        if (machineSettings.IsMachineConnectivityEnabled)
        {
            topMenuItems.Add(new NavMenuLink("PageTitle_Machine", "machine", "machine"));
        }
        topMenuItems.Add(new NavMenuLink("PageTitle_ThreePass", "target", "npass"));

        // Each development entry is added only when its flag equals true.
        if (developmentSettings.IsRenreriaDevelopmentEnabled == true)
        {
            topMenuItems.Add(new NavMenuLink("RENRERIA", "machine", "playground/externalconnectivity/renreria-mqtt"));
        }

        if (blobFileConnectivity.IsEnabled == true)
        {
            topMenuItems.Add(new NavMenuLink("Azure", "cloud", "playground/azureDataStorage"));
        }

        if (developmentSettings.IsPlaygroundPageEnabled == true)
        {
            List<INavMenuItem> playgroundPageChildren = new List<INavMenuItem>
            {
                new NavMenuLink("Common_Compare", "compare", "toolCompare"),
                new NavMenuLink("Playground", "toys", "playground/primary"),
                new NavMenuLink("Cutfile Ops", "content_cut", "playground/cutfileoperations"),
                new NavMenuLink("Mock CutFile Generator", "toys", "playground/mockCutFile"),
                new NavMenuLink("Camera", "videocam", "playground/camerapage"),
                new NavMenuLink("Signal Strength", "bluetooth_medium", "playground/signalstrength"),
                new NavMenuLink("Unstructured single line graph", "area_chart", "playground/GraphLineUnstructured"),
                new NavMenuLink("LV V2", "efficiency", "liveview_v2"),
                new NavMenuLink("Proto View", "cake", "liveview_outerdiameter"),
                new NavMenuLink("GUI test stuff", "new_releases", "playground/GUITestStuff"),
                new NavMenuLink("Mark it all down", "description", "playground/markalldown"),
                new NavMenuLink("LiveView Inner", "silent_tools_plus", "liveview_innerdiameter"),
                new NavMenuLink("LiveView Outer", "tool_sensored", "liveview_outerdiameter"),
                new NavMenuLink("GraphZilla", "data_thresholding", "playground/graphzilla"),
                new NavMenuLink("TheGraph", "data_thresholding", "playground/thegraph"),
                new NavMenuLink("Machine", "machine", "playground/externalconnectivity/machine"),
                new NavMenuLink("Changelog", "format_list_bulleted", "playground/changelog"),
            };

            // The group gets an array copy of the children.
            topMenuItems.Add(new NavMenuGroup("PageTitle_Playground", "toys", NavMenuGroupType.Collapsible, playgroundPageChildren.ToArray()));
        }


        if (developmentSettings.IsBetaPageEnabled == true)
        {
            List<INavMenuItem> betaPageChildren = new List<INavMenuItem>
            {
                new NavMenuLink("Common_Frequency", "graphic_eq", "beta/frequency/frequencypage"),
                new NavMenuLink("Analytics", "analytics", "beta/analytics"),
            };

            // TSC is enabled only for silent tools currently ('7e0ccbab-011c-4635-99ae-3417c40a6bdb')
            if (currentToolService.CurrentTool?.Information.ToolTypeId == Guid.Parse("7e0ccbab-011c-4635-99ae-3417c40a6bdb"))
            {
                // This check looks only at the tool's type id and not at its state, unlike the
                // tool pages above.
                betaPageChildren.Add(new NavMenuLink("TSC", "bobben_lg", "toolStatusChecker"));
            }             

            topMenuItems.Add(new NavMenuGroup("Beta", "rocket", NavMenuGroupType.Collapsible, betaPageChildren.ToArray()));
        }

        // The bottom menu is rebuilt the same way: cleared, then a Settings group and a Help group
        // are added.
        bottomMenuItems.Clear();

        List<INavMenuItem> settingsMenuItems = new List<INavMenuItem>();
        IList<INavMenuItem> toolSettingsPages;
        // This uses the same conditions as the top tool pages.
        if (currentToolService.CurrentTool != null && currentToolService.CurrentTool.State == ToolRepresentationState.Ready && allToolSettingsPages.TryGetValue(currentToolService.CurrentTool.Information.ToolTypeId ?? Guid.Empty, out toolSettingsPages))
        {
            settingsMenuItems.AddRange(toolSettingsPages);
        }
        // A tool group always has a first entry. For example, a Ready tool whose id is the second
        // key finds an empty list, so the group holds the placeholder and then Application
        // settings; a tool that is missing or not Ready gets the same two entries.
        if (settingsMenuItems.Count == 0)
        {
            settingsMenuItems.Add(new NavMenuPlaceholder("Common_ToolSettings_Title", "tool"));
        }
        settingsMenuItems.Add(new NavMenuLink("Common_ApplicationSettings_Title", "app_registration", "settings/application"));

        bottomMenuItems.Add(new NavMenuGroup("PageTitle_Settings", "settings", NavMenuGroupType.Collapsible, settingsMenuItems.ToArray()));


        List<INavMenuItem> helpMenuItems = new List<INavMenuItem>
        {
            new NavMenuLink("HelpPage_Welcome", string.Empty, "help/welcome"),
            new NavMenuLink("PageTitle_News", string.Empty, "help/news"),
            new NavMenuLink("PageTitle_LiveView", string.Empty, "help/liveView"),
            new NavMenuLink("PageTitle_ToolCheck", string.Empty, "help/toolCheck"),
            new NavMenuLink("PageTitle_ToolSetup", string.Empty, "help/toolSetup"),
            new NavMenuLink("PageTitle_ThreePass", string.Empty, "help/npass"),
            new NavMenuLink("PageTitle_Report", string.Empty, "help/report"),
            new NavMenuLink("PageTitle_Machine", string.Empty, "help/machine"),
            new NavMenuLink("PageTitle_Settings", string.Empty, "help/settings"),
        };

        // The machine actions help page, with its own separator, appears only when machine
        // connectivity is enabled, as in the top menu.
        if (machineSettings.IsMachineConnectivityEnabled)
        {
            helpMenuItems.Add(new NavMenuSeparator());
            helpMenuItems.Add(new NavMenuLink("Machine_ViewAndTestAvailableActions.Text", string.Empty, "help/machine/actions"));
        }

        helpMenuItems.Add(new NavMenuSeparator());
        helpMenuItems.Add(new NavMenuLink("ToolCheck_Driver", string.Empty, "help/getftdidriver"));

        helpMenuItems.Add(new NavMenuSeparator());
        helpMenuItems.Add(new NavMenuLink("terms_and_conditions", string.Empty, "help/termsAndConditionsViewerPage"));

        bottomMenuItems.Add(new NavMenuGroup("Settings_WidgetHelp.Title", "help", NavMenuGroupType.Collapsible, helpMenuItems.ToArray()));

        // The event is raised only after both lists are complete, so handlers never see a
        // half-built menu.
        OnActivePagesChanged(navigateTo);
    }

    public event EventHandler<ActivePagesChangedEventArgs>? ActivePagesChanged;

    private void OnActivePagesChanged(string navigateTo)
    {
        ActivePagesChanged?.Invoke(this, new ActivePagesChangedEventArgs() { NavigateTo = navigateTo });
    }

    /// <summary>
    /// Runs when the service switches tools. It moves the StateChanged handler from the old tool to
    /// the new one, so only one tool is ever being watched.
    /// </summary>
    private void OnToolChanged(object? sender, Common.ValueChangedEventArgs<IToolRepresentation?> e)
    {
        if (e.OldValue != null)
        {
            e.OldValue.StateChanged -= OnStateChanged;
        }

        if (e.NewValue != null)
        {
            e.NewValue.StateChanged += OnStateChanged;

            // A new tool that is not yet Ready causes no rebuild here. OnStateChanged rebuilds
            // once that tool reports Ready.
            if (e.NewValue.State == ToolRepresentationState.Ready)
            {
                string navigateTo = string.Empty;

                if (allToolPages.TryGetValue(e.NewValue.Information.ToolTypeId ?? Guid.Empty, out var items))
                {
                    // The target is the first item of link type that GetAll yields for this tool's
                    // pages. If there is none, or the id has no entry, navigateTo stays empty.
                    var firstMenuItem = items.GetAll().FirstOrDefault(nmi => nmi.ItemType == NavMenuItemType.Link);
                    if (firstMenuItem is NavMenuLink firstMenuItemLink)
                    {
                        navigateTo = firstMenuItemLink.HrefLink;
                    }
                }

                ChangeActivePages(navigateTo);
                return;
            }
        }
        else
        {
            // When the tool is gone, the menus are rebuilt without tool pages and the Connect page
            // is requested.
            ChangeActivePages("connect");
        }
    }

    /// <summary>
    /// The tool is read from the service, not from sender. Reaching Ready rebuilds the menus and
    /// asks to open the tool's first page, the same way OnToolChanged does.
    /// </summary>
    private void OnStateChanged(object? sender, Common.ValueChangedEventArgs<ToolRepresentationState> eventArgs)
    {
        if (eventArgs.NewValue == ToolRepresentationState.Ready)
        {
            string navigateTo = string.Empty;

            if (allToolPages.TryGetValue(currentToolService.CurrentTool!.Information.ToolTypeId ?? Guid.Empty, out var items))
            {
                var firstMenuItem = items.GetAll().FirstOrDefault(nmi => nmi.ItemType == NavMenuItemType.Link);
                if (firstMenuItem is NavMenuLink firstMenuItemLink)
                {
                    navigateTo = firstMenuItemLink.HrefLink;
                }
            }

            ChangeActivePages(navigateTo);
            return;
        }
        else if (eventArgs.OldValue == ToolRepresentationState.Ready)
        {
            ChangeActivePages("connect");
        }
    }        

    /// <summary>
    /// Returns the live list itself, which the next rebuild clears and refills.
    /// </summary>
    public IEnumerable<INavMenuItem> GetTopMenuItems()
    {
        return topMenuItems;
    }

    public IEnumerable<INavMenuItem> GetBottomMenuItems()
    {
        return bottomMenuItems;
    }

    /// <summary>
    /// Detaches from the service and from whichever tool is current now, which is the tool the
    /// handlers last subscribed to.
    /// </summary>
    public void Dispose()
    {
        if (currentToolService != null)
        {
            currentToolService.CurrentToolChanged -= OnToolChanged;

            if (currentToolService.CurrentTool != null)
            {
                currentToolService.CurrentTool.StateChanged -= OnStateChanged;
            }
        }
    }
}
