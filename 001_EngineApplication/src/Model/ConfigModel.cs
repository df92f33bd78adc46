/*
 * Plain settings object: GPU choice and name, thread count, temporary and model directories,
 * token, language and server base URL.
 */
namespace Engine.Application.Model
{
    public class ConfigModel
    {
        
        public bool IsGpu { get; set; }
        public int ThreadCount { get; set; }

        public string TempPath { get; set; }
        public string Token { get; set; }
        public string Language { get; set; }

        public string ServerBaseUrl { get; set; }

        public string ModelDir { get; set; }

        public string GpuName { get; set; }
 
    }
}
