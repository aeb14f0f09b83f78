// Example of the camera background library: loads a segmentation model, sets a background and
// processes one image file to an output file.
// CamHelperExample.exe RVM|PPHumanSeg MODEL.onnx INPUT OUTPUT [blur|#RRGGBB|BACKGROUND-IMAGE]
using System;
using Dalriria.CamHelper;

namespace CamHelperExample
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.WriteLine("usage: CamHelperExample.exe RVM|PPHumanSeg MODEL.onnx INPUT OUTPUT [blur|#RRGGBB|BACKGROUND-IMAGE]");
                return 1;
            }

            // Enum.Parse ignores case here, so "rvm" selects RVM; a name matching no member throws
            // and ends the program.
            var modelType = (SegmentationModelType)Enum.Parse(typeof(SegmentationModelType), args[0], true);
            // With exactly four arguments the background defaults to blur.
            string background = args.Length > 4 ? args[4] : "blur";
            using (var camHelper = new CamHelper(false))
            {
                camHelper.SetModel(modelType, args[1]);
                // The comparison is case-sensitive, so "Blur" falls through to the image branch
                // and is taken as a file path.
                if (background == "blur")
                {
                    camHelper.SetBackgroundType(BackgroundType.Blur);
                }
                else if (background.StartsWith("#"))
                {
                    camHelper.SetBackgroundColor(background);
                }
                else
                {
                    camHelper.SetBackgroundType(BackgroundType.Image);
                    camHelper.SetBackgroundImage(background);
                }
                // The input is processed inside the using block, before camHelper is disposed.
                camHelper.ProcessAndSave(args[2], args[3]);
            }
            // Success is reported only after the using block has closed the helper.
            Console.WriteLine("Wrote " + args[3]);
            return 0;
        }
    }
}
