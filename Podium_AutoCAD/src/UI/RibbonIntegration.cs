/*
 * Builds a Podium tab in the AutoCAD ribbon holding one panel of large buttons, each of which
 * starts a named AutoCAD command in the active drawing. InitializeRibbon reads the shared ribbon
 * control and returns when it does not exist yet. It creates the tab only when no tab is found
 * under TabName, so repeated calls add nothing twice. CreatePodiumTab appends buttons and
 * separators in display order. Each button comes from CreateRibbonButton with a
 * RibbonCommandHandler whose Execute sends the command name as text to the active document.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.Windows;
using PodiumCommands = Podium_AutoCAD.Commands.Commands;
using Podium_AutoCAD.Services;

namespace Podium_AutoCAD.UI
{
    public static partial class RibbonIntegration
    {
        // Constant names for the tab and group
        private const string TabName = "Podium";
        /// <summary>
        /// The same string is used as both the title and the name of the panel source.
        /// </summary>
        private const string PanelName = "Podium Tools";

        public static void InitializeRibbon()
        {
            // ComponentManager.Ribbon is null while the ribbon has not been built. In that case
            // this method returns without creating anything, and nothing here tries again.
            RibbonControl ribbonControl = Autodesk.Windows.ComponentManager.Ribbon;
            
            if (ribbonControl == null)
                return;

            
            // Check and create the Podium tab if missing
            if (ribbonControl.FindTab(TabName) == null)
            {
                // Without this check, a second call would add a second Podium tab with identical
                // buttons.
                CreatePodiumTab(ribbonControl);
            }
            
        }

        private static void CreatePodiumTab(RibbonControl rc)
        {
            // Create the Podium tab
            var podiumTab = new RibbonTab { Title = TabName, Id = TabName, Name = TabName };
            // Title, Id and Name are all TabName, so the FindTab(TabName) lookup in
            // InitializeRibbon finds this tab on any later call.
            rc.Tabs.Add(podiumTab);

            // Create a panel source (formerly group) for grouping tools
            var podiumPanelSource = new RibbonPanelSource { Title = PanelName, Name = PanelName };
            // The panel shows whatever items its source holds. Items are appended in order below,
            // so the order of these Add calls is the left-to-right order of buttons on the panel.
            var podiumPanel = new RibbonPanel { Source = podiumPanelSource };
            podiumTab.Panels.Add(podiumPanel);

            // ------------------------ Login -------------------------#            
            var login = CreateRibbonButton("Login &\nPull Data", "PODIUM_LOGIN", PodiumCommands.LaunchLoginWindow, "podium_logo_64x64.png", 
                "Login to Podium and pull project data from the webservice.");
            
            // Each button pairs a display text with a command name such as PODIUM_LOGIN. A "\n" in
            // the text splits the label into two lines on the large button.
            podiumPanelSource.Items.Add(login);
            
            
            // Separators divide the panel into groups: login, model id, element creation, property
            // reading, plan and label output, and help.
            podiumPanelSource.Items.Add(new Autodesk.Windows.RibbonSeparator());
            
            // ------------------------ Pull Data Model ID -------------------------#                
            var setModelId = CreateRibbonButton("Pull Data\nModel ID", "PODIUM_SET_MODEL_ID", PodiumCommands.SetModelId, "path_64x64.png",
                "Set the Podium Model ID for the current drawing to link with the webservice.");
            // The command name here must match a command registered with AutoCAD, because the
            // button only sends that text.
            podiumPanelSource.Items.Add(setModelId);
            
            podiumPanelSource.Items.Add(new Autodesk.Windows.RibbonSeparator());
            
            
            // ------------------------ Generate all elements -------------------------#            
            var allElements = CreateRibbonButton("Create\nAll", "PODIUM_GENERATE_ALL_ELEMENTS", PodiumCommands.GenerateAllElements, "all_3d_64x64.png",
                "Create all Podium elements of the set project scenario.");
            // The four creation buttons below sit together with no separator between them.
            podiumPanelSource.Items.Add(allElements);

            // ------------------------ Generate spatial elements -------------------------
            var spatialElements = CreateRibbonButton("Create\nSpatial", "PODIUM_GENERATE_SPATIAL_ELEMENTS", PodiumCommands.GenerateSpatialElements, "spatial_64x64.png",
                "Create Podium spatial elements of the set project scenario.");
            
            podiumPanelSource.Items.Add(spatialElements);
            
            // ------------------------ Generate structural elements -------------------------#            
            var structuralElements = CreateRibbonButton("Create\nStructure", "PODIUM_GENERATE_STRUCTURAL_ELEMENTS", 
                PodiumCommands.GenerateStructuralElements, "structure_64x64.png",
                "Create Podium structural elements of the set project scenario.");
            podiumPanelSource.Items.Add(structuralElements);
            
            // ------------------------ Generate services elements -------------------------#            
            var servicesElements = CreateRibbonButton("Create\nServices", "PODIUM_GENERATE_SERVICES_ELEMENTS", 
                PodiumCommands.GenerateServicesElements, "services_64x64.png", 
                "Create Podium MEP services elements of the set project scenario.");
            
            podiumPanelSource.Items.Add(servicesElements);
            
            
            podiumPanelSource.Items.Add(new Autodesk.Windows.RibbonSeparator());

            // ------------------------ Pull Element Properties ------------------------#                        
            var getProperties = CreateRibbonButton("Get Local\nProperties", "PODIUM_READ_XDATA", PodiumCommands.ReadPodiumXDataDirect, "info_64x64.png", 
                "Read Podium local properties (XData) for selected elements");
            // This button reads properties stored locally on the selected objects. The next button
            // asks the web service instead.
            podiumPanelSource.Items.Add(getProperties);
            
            var pullProperties = CreateRibbonButton("Get Podium\nProperties", "PODIUM_GET_PROPERTIES", PodiumCommands.GetPodiumMetrics, "read_metrics_64x64.png",
                "Read Podium properties from the webservice for selected elements of the set project scenario.");
            podiumPanelSource.Items.Add(pullProperties);
            
            // Adding or moving a button only requires placing its Add call at the wanted position
            // between these separators.
            podiumPanelSource.Items.Add(new Autodesk.Windows.RibbonSeparator());            
            
            // ------------------------ Generate 2D Cut from DB -------------------------
            var createPlan = CreateRibbonButton("Create\nPlan", "PODIUM_CREATE_PLAN", PodiumCommands.CreateCut, "2d_64x64.png",
                "Create a Podium 2D plan cut at the specified elevation");
            podiumPanelSource.Items.Add(createPlan);
            

            // ------------------------ Add Podium annotations -------------------------          
            var addLabel = CreateRibbonButton("Add\nLabel", "PODIUM_ADD_ANNOTATION", PodiumCommands.PlaceTextAtCenter, "label_64x64.png", 
               "Place a label at the center of selected Podium 2D hatch elements for the set project scenario.");        
            podiumPanelSource.Items.Add(addLabel);
            podiumPanelSource.Items.Add(new Autodesk.Windows.RibbonSeparator());
            

            // ------------------------ Open webpage ------------------------#            
            var supportButton = CreateRibbonButton("Podium\nHelp", "PODIUM_SUPPORT", PodiumCommands.OpenWebCommand, "help_64x64.png",
               "Open Podium support webpage.");
            
            // The help button is the last item, with no separator after it.
            podiumPanelSource.Items.Add(supportButton);
        }
        
        

        
        /// <summary>
        /// commandMethod is stored in the handler, but Execute only sends commandName. The named
        /// command must therefore be registered with AutoCAD for the button to work.
        /// </summary>
        private static RibbonButton CreateRibbonButton(
            string text,
            string commandName,
            Action commandMethod,
            string largeImageName,
            string tooltipDescription)
        {
            // Load large image
            ImageSource largeImage = LoadImageSource(largeImageName);
            
            // The tooltip title repeats the button text, line break included, and the description
            // becomes its body.
            var toolTip = new RibbonToolTip
            {
                Title = text,
                Content = tooltipDescription
            };
            
            // Create a RibbonButton
            RibbonButton button = new RibbonButton
            {
                Text = text,
                ShowText = true,
                ShowImage = true,
                Size = RibbonItemSize.Large,
                Orientation = Orientation.Vertical,
                CommandHandler = new RibbonCommandHandler(commandName, commandMethod),
                CommandParameter = commandName,
                LargeImage = largeImage,
                ToolTip = toolTip
            };
            
            
            // CommandParameter carries the same command name, but Execute ignores its parameter
            // and uses the name stored in the handler.
            return button;
        }

        /// <summary>
        /// Builds a text-only item with no image or tooltip. It passes a null action, and because
        /// Execute never calls the action, the item still sends its command name.
        /// </summary>
        private static RibbonMenuItem CreateMenuItem(string text, string commandName)
        {
            RibbonMenuItem menuItem = new RibbonMenuItem
            {
                Text = text,
                ShowText = true,
                CommandHandler = new RibbonCommandHandler(commandName, null)
            };
            return menuItem;
        }

        /// <summary>
        /// Connects ribbon items to the AutoCAD command line through ICommand. The ribbon calls
        /// CanExecute and then Execute when the item is clicked.
        /// </summary>
        public class RibbonCommandHandler : ICommand
        {
            private readonly Action _action;
            /// <summary>
            /// The exact text placed on the command line. It must match a registered command for
            /// anything to run.
            /// </summary>
            private readonly string _commandName;

            public RibbonCommandHandler(string commandName, Action action)
            {
                _commandName = commandName;
                _action = action;
            }

            /// <summary>
            /// The command is always enabled, and CanExecuteChanged is never raised.
            /// </summary>
            public bool CanExecute(object parameter) => true;
            public event EventHandler CanExecuteChanged;

            /// <summary>
            /// The parameter is not read. Only the stored command name decides what runs.
            /// </summary>
            public void Execute(object parameter)
            {
                // When no drawing is open, MdiActiveDocument is null, and the null-conditional
                // call below does nothing. The trailing space in the sent string ends the command
                // name as Enter would. The flags activate the document, do not wrap up an inactive
                // one, and echo the command.
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // It is safe to call SendStringToExecute directly if commands are registered.
                doc?.SendStringToExecute($"{_commandName} ", true, false, true);
            }
        }
    }
}
