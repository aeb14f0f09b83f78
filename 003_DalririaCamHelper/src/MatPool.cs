namespace Dalriria.CamHelper;

using System.Collections.Concurrent;
using OpenCvSharp;

/// <summary>
/// Simple MatPool implementation for reusing OpenCV Mat objects
/// </summary>
public class MatPool
{
    private readonly ConcurrentQueue<Mat> _pool = new ConcurrentQueue<Mat>();
    private const int MaxPoolSize = 10;

    /// <summary>
    /// Gets a Mat from the pool or creates a new one
    /// </summary>
    public Mat Rent(Size size, MatType type)
    {
        // Mats of the wrong size or type, and Mats that throw on inspection, are dequeued and
        // disposed.
        while (_pool.TryDequeue(out Mat? mat))
        {
            try
            {
                if (mat is not null && !mat.IsDisposed && mat.Size() == size && mat.Type() == type)
                {
                    return mat;
                }
                mat?.Dispose();
            }
            catch
            {
                // If mat is invalid, dispose it and continue to next in pool
                try { mat?.Dispose(); } catch { }
            }
        }

        // Create new if pool is empty or has incompatible mats
        return new Mat(size, type);
    }

    /// <summary>
    /// Returns a Mat to the pool
    /// </summary>
    public void Return(Mat mat)
    {
        try
        {
            if (mat == null || mat.IsDisposed)
            {
                mat?.Dispose();
                return;
            }

            // Only pool if we haven't reached the limit and the mat is valid
            if (!mat.Empty() && _pool.Count < MaxPoolSize)
            {
                _pool.Enqueue(mat);
            }
            else
            {
                // Dispose if pool is full or mat is invalid
                mat.Dispose();
            }
        }
        catch
        {
            // If anything goes wrong, just dispose the mat
            try { mat?.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Clears all pooled Mats
    /// </summary>
    public void Clear()
    {
        while (_pool.TryDequeue(out Mat? mat))
        {
            try { mat?.Dispose(); } catch { }
        }
    }
}
