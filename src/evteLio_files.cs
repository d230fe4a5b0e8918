/*
 * Enumerations giving each device's bus address and the attribute labels of stored files.
 */
namespace fwupgrade
{
    public enum TFS_DEVICE_ADDRESS
    {
        IFE = 0x22,
        IO1 = 0x20,
        IO2 = 0x21,
        IFM = 0x03,
        FDM = 0x02,
        /// <summary>
        /// Zero marks no device; the real addresses range from 0x02 to 0x22.
        /// </summary>
        NO_DEVICE = 0x00
    }
    public enum TFS_FILE_ATTRIBUTES
    {
        /// <summary>
        /// Labels take implicit values 0 to 14 in listed order, so inserting one shifts the rest.
        /// </summary>
        GFileAttLabel_FileMapping,
        GFileAttLabel_FileSanityCheck,
        GFileAttLabel_IntegrityKey,
        GFileAttLabel_CreationDate,
        GFileAttLabel_UpdateDate,
        GFileAttLabel_FileSize,
        GFileAttLabel_FileName,
        GFileAttLabel_FileClass,
        GFileAttLabel_FileType,
        GFileAttLabel_AnonymousRight,
        GFileAttLabel_SpecialRoles,
        GFileAttLabel_SpecialRight,
        GFileAttLabel_Version,
        GFileAttLabel_Description,
        GFileAttLabel_FontCharacteristics
    }
}
