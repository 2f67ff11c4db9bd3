using System;
using System.Collections.Generic;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Desktop;
using BrinoRex.Blazor.FileManager;
using BrinoRex.Blazor.Presentation;
using BrinoRex.Blazor.Presentation.Agent;

namespace BrinoRex.AI.Generated
{
    [System.CodeDom.Compiler.GeneratedCode("BrinoRex.AI.CapabilityGenerator", "1.0")]
    internal static class GeneratedAgentCapabilities_BrinoRex_Blazor
    {
        public static readonly IReadOnlyList<Type> OwnerTypes = new Type[]
        {
            typeof(BrinoRex.Blazor.Components.SxDataGridModelBase),
            typeof(BrinoRex.Blazor.Components.SxPivotGridModelBase),
            typeof(BrinoRex.Blazor.Desktop.SxDesktopModel),
            typeof(BrinoRex.Blazor.Desktop.SxDeviceViewModel),
            typeof(BrinoRex.Blazor.FileManager.SxFileManagerModel),
            typeof(BrinoRex.Blazor.Presentation.Agent.AgentObjectCapabilities),
            typeof(BrinoRex.Blazor.Presentation.Agent.AgentOperatingContextCapabilities),
            typeof(BrinoRex.Blazor.Presentation.Agent.DiagnosticsUiOperatorCapabilities),
            typeof(BrinoRex.Blazor.Presentation.Agent.DiscoveryAgentCapabilities),
            typeof(BrinoRex.Blazor.Presentation.Agent.NavigationAgentCapabilities),
            typeof(BrinoRex.Blazor.Presentation.Agent.SyncAgentCapabilities),
            typeof(BrinoRex.Blazor.Presentation.Agent.ThemeAgentCapabilities),
            typeof(BrinoRex.Blazor.Presentation.Agent.VirtualInputAgentCapabilities),
            typeof(BrinoRex.Blazor.Presentation.SxAgentDirectoryPanelModel),
            typeof(BrinoRex.Blazor.Presentation.SxAgentEditorModel),
            typeof(BrinoRex.Blazor.Presentation.SxAgentTeamViewModel),
        };

        public static void Register(IBrinoRexAgentCapabilityRegistry registry, Func<Type, BrinoRexAgentCapabilityActivation> activationFactory)
        {
            if (registry is null)
            {
                throw new ArgumentNullException(nameof(registry));
            }

            if (activationFactory is null)
            {
                throw new ArgumentNullException(nameof(activationFactory));
            }

            registry.Register(new Generated_global__BrinoRex_Blazor_Components_SxDataGridModelBase_CapabilityProvider(activationFactory(typeof(BrinoRex.Blazor.Components.SxDataGridModelBase))));
            registry.Register(new Generated_global__BrinoRex_Blazor_Components_SxPivotGridModelBase_CapabilityProvider(activationFactory(typeof(BrinoRex.Blazor.Components.SxPivotGridModelBase))));
            registry.Register(new Generated_global__BrinoRex_Blazor_Desktop_SxDesktopModel_CapabilityProvider(activationFactory(typeof(BrinoRex.Blazor.Desktop.SxDesktopModel))));
            registry.Register(new Generated_global__BrinoRex_Blazor_Desktop_SxDeviceViewModel_CapabilityProvider(activationFactory(typeof(BrinoRex.Blazor.Desktop.SxDeviceViewModel))));
            registry.Register(new Generated_global__BrinoRex_Blazor_FileManager_SxFileManagerModel_CapabilityProvider(activationFactory(typeof(BrinoRex.Blazor.FileManager.SxFileManagerModel))));
            registry.Register(new Generated_global__BrinoRex_Blazor_Presentation_Agent_AgentObjectCapabilities_CapabilityProvider(activationFactory(typeof(BrinoRex.Blazor.Presentation.Agent.AgentObjectCapabilities))));
            registry.Register(new Generated_global__BrinoRex_Blazor_Presentation_Agent_AgentOperatingContextCapabilities_CapabilityProvider(activationFactory(typeof(BrinoRex.Blazor.Presentation.Agent.AgentOperatingContextCapabilities))));
            registry.Register(new Generated_global__BrinoRex_Blazor_Presentation_Agent_DiagnosticsUiOperatorCapabilities_CapabilityProvider(activationFactory(typeof(BrinoRex.Blazor.Presentation.Agent.DiagnosticsUiOperatorCapabilities))));
            registry.Register(new Generated_global__BrinoRex_Blazor_Presentation_Agent_DiscoveryAgentCapabilities_CapabilityProvider(activationFactory(typeof(BrinoRex.Blazor.Presentation.Agent.DiscoveryAgentCapabilities))));
            registry.Register(new Generated_global__BrinoRex_Blazor_Presentation_Agent_NavigationAgentCapabilities_CapabilityProvider(activationFactory(typeof(BrinoRex.Blazor.Presentation.Agent.NavigationAgentCapabilities))));
            registry.Register(new Generated_global__BrinoRex_Blazor_Presentation_Agent_SyncAgentCapabilities_CapabilityProvider(activationFactory(typeof(BrinoRex.Blazor.Presentation.Agent.SyncAgentCapabilities))));
            registry.Register(new Generated_global__BrinoRex_Blazor_Presentation_Agent_ThemeAgentCapabilities_CapabilityProvider(activationFactory(typeof(BrinoRex.Blazor.Presentation.Agent.ThemeAgentCapabilities))));
            registry.Register(new Generated_global__BrinoRex_Blazor_Presentation_Agent_VirtualInputAgentCapabilities_CapabilityProvider(activationFactory(typeof(BrinoRex.Blazor.Presentation.Agent.VirtualInputAgentCapabilities))));
            registry.Register(new Generated_global__BrinoRex_Blazor_Presentation_SxAgentDirectoryPanelModel_CapabilityProvider(activationFactory(typeof(BrinoRex.Blazor.Presentation.SxAgentDirectoryPanelModel))));
            registry.Register(new Generated_global__BrinoRex_Blazor_Presentation_SxAgentEditorModel_CapabilityProvider(activationFactory(typeof(BrinoRex.Blazor.Presentation.SxAgentEditorModel))));
            registry.Register(new Generated_global__BrinoRex_Blazor_Presentation_SxAgentTeamViewModel_CapabilityProvider(activationFactory(typeof(BrinoRex.Blazor.Presentation.SxAgentTeamViewModel))));
        }

        public static void Register(IBrinoRexAgentCapabilityRegistry registry, BrinoRexAgentCapabilityActivation activation)
        {
            Register(registry, _ => activation);
        }

        public static IBrinoRexAgentCapabilityProvider? CreateProvider(Type ownerType, BrinoRexAgentCapabilityActivation activation)
        {
            if (ownerType == typeof(BrinoRex.Blazor.Components.SxDataGridModelBase)) return new Generated_global__BrinoRex_Blazor_Components_SxDataGridModelBase_CapabilityProvider(activation);
            if (ownerType == typeof(BrinoRex.Blazor.Components.SxPivotGridModelBase)) return new Generated_global__BrinoRex_Blazor_Components_SxPivotGridModelBase_CapabilityProvider(activation);
            if (ownerType == typeof(BrinoRex.Blazor.Desktop.SxDesktopModel)) return new Generated_global__BrinoRex_Blazor_Desktop_SxDesktopModel_CapabilityProvider(activation);
            if (ownerType == typeof(BrinoRex.Blazor.Desktop.SxDeviceViewModel)) return new Generated_global__BrinoRex_Blazor_Desktop_SxDeviceViewModel_CapabilityProvider(activation);
            if (ownerType == typeof(BrinoRex.Blazor.FileManager.SxFileManagerModel)) return new Generated_global__BrinoRex_Blazor_FileManager_SxFileManagerModel_CapabilityProvider(activation);
            if (ownerType == typeof(BrinoRex.Blazor.Presentation.Agent.AgentObjectCapabilities)) return new Generated_global__BrinoRex_Blazor_Presentation_Agent_AgentObjectCapabilities_CapabilityProvider(activation);
            if (ownerType == typeof(BrinoRex.Blazor.Presentation.Agent.AgentOperatingContextCapabilities)) return new Generated_global__BrinoRex_Blazor_Presentation_Agent_AgentOperatingContextCapabilities_CapabilityProvider(activation);
            if (ownerType == typeof(BrinoRex.Blazor.Presentation.Agent.DiagnosticsUiOperatorCapabilities)) return new Generated_global__BrinoRex_Blazor_Presentation_Agent_DiagnosticsUiOperatorCapabilities_CapabilityProvider(activation);
            if (ownerType == typeof(BrinoRex.Blazor.Presentation.Agent.DiscoveryAgentCapabilities)) return new Generated_global__BrinoRex_Blazor_Presentation_Agent_DiscoveryAgentCapabilities_CapabilityProvider(activation);
            if (ownerType == typeof(BrinoRex.Blazor.Presentation.Agent.NavigationAgentCapabilities)) return new Generated_global__BrinoRex_Blazor_Presentation_Agent_NavigationAgentCapabilities_CapabilityProvider(activation);
            if (ownerType == typeof(BrinoRex.Blazor.Presentation.Agent.SyncAgentCapabilities)) return new Generated_global__BrinoRex_Blazor_Presentation_Agent_SyncAgentCapabilities_CapabilityProvider(activation);
            if (ownerType == typeof(BrinoRex.Blazor.Presentation.Agent.ThemeAgentCapabilities)) return new Generated_global__BrinoRex_Blazor_Presentation_Agent_ThemeAgentCapabilities_CapabilityProvider(activation);
            if (ownerType == typeof(BrinoRex.Blazor.Presentation.Agent.VirtualInputAgentCapabilities)) return new Generated_global__BrinoRex_Blazor_Presentation_Agent_VirtualInputAgentCapabilities_CapabilityProvider(activation);
            if (ownerType == typeof(BrinoRex.Blazor.Presentation.SxAgentDirectoryPanelModel)) return new Generated_global__BrinoRex_Blazor_Presentation_SxAgentDirectoryPanelModel_CapabilityProvider(activation);
            if (ownerType == typeof(BrinoRex.Blazor.Presentation.SxAgentEditorModel)) return new Generated_global__BrinoRex_Blazor_Presentation_SxAgentEditorModel_CapabilityProvider(activation);
            if (ownerType == typeof(BrinoRex.Blazor.Presentation.SxAgentTeamViewModel)) return new Generated_global__BrinoRex_Blazor_Presentation_SxAgentTeamViewModel_CapabilityProvider(activation);
            return null;
        }
    }
}
