/*
 * Pairs a task with the folder and file name used for saving.
 */
using System.Threading.Tasks;

namespace Engine.Application.Model
{
    public class SaveSubtitleRequest
    {
        public TaskModel Task { get; set; }
        public string SavePath { get; set; }

        public string FileName { get; set; }
    }
}
