// Stand-in for FontAwesome5's icon enumeration: only the icons the program names.
namespace FontAwesome5;

public enum EFontAwesomeIcon
{
    None = 0,
    Regular_ChartBar,
    Solid_Broadcast_Tower,
    Solid_Building,
    Solid_Folder,
    Solid_VialCircleCheck,
    Solid_HandSparkles,
    Solid_ClockRotateLeft,
    Solid_UserFriends,
    Solid_Trash,
    Solid_Play,
    Solid_Save,
    Solid_Stop,
}
