/*
 * Computes an MD5 fingerprint of a file, either over every byte or, for larger files, over sampled
 * blocks. Both methods share one read-only stream that ReadFile opens on first use and rewinds on
 * each call, so they can be called in any order; Dispose closes it.
 */
using System.Security.Cryptography;

namespace Q.Subtitle.Common;

public class QuickFileMd5 : IDisposable
{
    const int READSIZE = 512;
    private readonly string filePath;
    private FileStream _fileStream;

    public long FileSize { get; set; }

    public QuickFileMd5(string filePath)
    {
        this.filePath = filePath;
    }


    #region 快速计算文件的Md5,小于50K的文件直接取整个文件的MD5

    /// <summary>
    /// 快速计算文件的Md5,小于50K的文件直接取整个文件的MD5
    /// </summary>
    /// <returns>文件的Md5值</returns>
    public string QuickMd5()
    {
        //读取文件信息
        ReadFile();
        if (FileSize == 0) return "00000000000000000000000000000000";
        //小于50K的文件直接取整个文件的MD5
        if (FileSize <= 1024 * 50) return FullMD5();
        //读取次数
        bool boolRead = true;
        //每次读取之后跳跃的字节数
        long skipSize = CalcSkipSize();
        // Samples 512-byte blocks from the start, one per step of 512 plus the skip, then the last
        // block, the block starting 1536 bytes from the end and the 8-byte size, and hashes all of
        // it.
        using (MemoryStream m_Stream = new MemoryStream())
        {
            // 读取文件的头
            byte[] bHead = new byte[READSIZE];
            while (boolRead)
            {
                int readLen = _fileStream.Read(bHead);
                m_Stream.Write(bHead);
                //重新定位读取的开始位置
                _fileStream.Seek(skipSize, SeekOrigin.Current);
                // The loop ends after the first read that returns fewer than 512 bytes, which
                // happens once seeking passes the end of the file.
                boolRead = readLen >= READSIZE;
            }

            // 读取文件的尾
            _fileStream.Seek(-READSIZE, SeekOrigin.End);
            _fileStream.Read(bHead);
            m_Stream.Write(bHead);

            //读取文件中间一块
            if (FileSize > READSIZE * 3)
            {
                _fileStream.Seek(-READSIZE * 3, SeekOrigin.End);
                _fileStream.Read(bHead);
                m_Stream.Write(bHead);
            }

            //读取文件大小
            byte[] bLen = BitConverter.GetBytes(FileSize);
            // BitConverter writes the size in the platform's byte order, so the quick hash depends
            // on it.
            m_Stream.Write(bLen, 0, bLen.Length);

            byte[] barr = new byte[m_Stream.Length];
            m_Stream.Seek(0, SeekOrigin.Begin);
            m_Stream.Read(barr);
            // Sampled hashes come out as lowercase hex, like FullMD5.
            return GetMd5(barr);
        }
    }

    #endregion

    //------------------------------------------

    #region 计算文件的Md5值

    /// <summary>
    /// 计算文件的Md5值
    /// </summary>
    /// <returns>文件的Md5</returns>
    public string FullMD5()
    {
        ReadFile();
        if (FileSize == 0) return "00000000000000000000000000000000";
        using (MD5 _md5 = MD5.Create())
        {
            // Hashes from the start, since ReadFile rewound the stream, and returns 32 lowercase
            // hex characters.
            return BitConverter.ToString(_md5.ComputeHash(_fileStream)).Replace("-", "").ToLower();
        }
    }

    /// <summary>
    /// 计算需要跳跃的字节数
    /// </summary>
    /// <returns></returns>
    private long CalcSkipSize()
    {
        // For a 1,000,000-byte file: 10,000 - 512 = 9,488, so each step moves 10,000 bytes and
        // about 100 blocks are read; sizes under 51,200 bytes would go negative and clamp to 0.
        long skipSize = FileSize / 100 - READSIZE;
        return skipSize < 0 ? 0 : skipSize;
    }

    #endregion

    //------------------------------------------

    #region 读取文件的信息

    /// <summary>
    /// 读取文件的信息
    /// </summary>
    private void ReadFile()
    {
        if (_fileStream == null)
        {
            _fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            // FileSize is read only when the stream opens, so later growth of the file is not
            // seen.
            FileSize = _fileStream.Length;
        }

        _fileStream.Position = 0;
    }

    #endregion

    //------------------------------------------

    private static string GetMd5(byte[] bytes)
    {
        using (MD5 _md5 = MD5.Create())
        {
            return BitConverter.ToString(_md5.ComputeHash(bytes)).Replace("-", "").ToLower();
        }
    }

    public void Dispose()
    {
        _fileStream?.Dispose();
    }
}
