/*
 * Names the processing modes; the command line can select only three of them.
 */
namespace CustomMrcCompressor
{
    public enum ProcessingMode { Auto, TextOptimized, ImageOptimized, TextOptimized2, ImageOptimized2 }
}
