// Localization is also a type of System.Windows; this name means the app's texts everywhere.
global using Localization = WinClient.Resources.Localization;
