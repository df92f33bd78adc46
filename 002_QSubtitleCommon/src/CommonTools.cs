/*
 * Deletes files created before a given time anywhere under a folder tree, then removes folders
 * left with no files or subfolders, and returns how many files were deleted. The count is a static
 * field that DelFile resets before each walk and DeleteFolder increments.
 */
namespace Q.Subtitle.Common;

public class CommonTools
{
    #region 删除指定时间之前的文件

    private static int delFileCount;//已删除的文件数；

    public static int DelFile(string path, DateTime dateTime)
    {
        delFileCount = 0;
        try
        {
            DeleteFolder(path, dateTime);

            return delFileCount;
        }
        catch (Exception ex)
        {
            throw;
        }
    }

    /// <summary>
    /// 删除指定时间之前创建的文件，并删除空文件夹
    /// </summary>
    /// <param name="folderPath"></param>
    
    private static void DeleteFolder(string folderPath, DateTime deleteTime)
    {
        //删除文件
        foreach (string file in Directory.GetFiles(folderPath))
        {
            if (File.GetCreationTime(file) < deleteTime)
            {
                
                File.Delete(file);
                delFileCount++;
            }
        }
        //继续删除
        foreach (string folder in Directory.GetDirectories(folderPath))
        {
            // Subfolders are handled first, so any folder this walk empties, the starting folder
            // included, is then removed.
            DeleteFolder(folder, deleteTime);
        }

        //删除文件夹
        if (Directory.GetFiles(folderPath).Length == 0 && Directory.GetDirectories(folderPath).Length == 0)
        {
            Directory.Delete(folderPath);
        }
        
    }

    #endregion
}
