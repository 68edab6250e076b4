return AppInfo.Name == "NcStudioSvc"
