/*
 * Overwrites data by two routes. WipeFreeSpaceAsync fills a drive's free space with a temporary
 * file, pass after pass, until the disk is full, and deletes the file after each pass.
 * SecureDeleteFilesAsync overwrites each file's existing length in place on every pass, then
 * truncates, renames and deletes it. Both get their pass count from GetPassCount and each pass's 1
 * MB buffer from GetWipePattern, which for Gutmann passes 5 to 31 repeats three-byte sequences
 * from GetGutmannPattern. The free-space wipe reports errors and cancellation through its result,
 * while the file routine logs per-file failures and can throw on cancellation.
 */
using System.IO;
using System.Security.Cryptography;
using Serilog;

namespace SystemCare.Core.Services;

/// <summary>
/// Implementation of drive wiping service.
/// </summary>
public class DriveWiperService : IDriveWiperService
{
    private static readonly ILogger Logger = Log.ForContext<DriveWiperService>();
    
    /// <summary>
    /// Every pattern buffer has this length, so each write of the free-space fill adds exactly 1
    /// MB.
    /// </summary>
    private const int BufferSize = 1024 * 1024; // 1MB buffer
    
    /// <summary>
    /// Wipes free space on a drive.
    /// </summary>
    public async Task<WipeResult> WipeFreeSpaceAsync(
        WipeOptions options,
        IProgress<WipeProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var startTime = DateTime.Now;
        var result = new WipeResult { Success = true };
        // The fill file goes at the root of the drive that holds DrivePath, under a GUID-based
        // name so it does not clash with an existing file.
        var driveInfo = new DriveInfo(options.DrivePath);
        var tempFilePath = Path.Combine(driveInfo.RootDirectory.FullName, $"SystemCare_Wipe_{Guid.NewGuid()}.tmp");
        // The same pass count drives both the outer loop and the progress text.
        var passes = GetPassCount(options.Method);
        
        try
        {
            // Free space is read once, before the first pass, and serves as the denominator for
            // every pass's percentage: 500 MB written of 2,000 MB free reports 25.
            var freeSpace = driveInfo.AvailableFreeSpace;
            Logger.Information("Starting free space wipe: {Drive}, {FreeSpace} bytes, {Method}",
                options.DrivePath, freeSpace, options.Method);
            
            for (var pass = 1; pass <= passes; pass++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                
                progress?.Report(new WipeProgress
                {
                    CurrentOperation = $"Pass {pass} of {passes}",
                    CurrentPass = pass,
                    TotalPasses = passes,
                    ProgressPercentage = 0
                });
                
                // The pattern is built once per pass, so a random pass writes the same 1 MB of
                // random bytes over and over until the disk fills.
                var pattern = GetWipePattern(options.Method, pass);
                var bytesWritten = 0L;
                
                // Fill free space with the pattern
                try
                {
                    // FileMode.Create truncates any file left at this path; WriteThrough asks the
                    // system to pass each write through its cache to the disk.
                    using var fs = new FileStream(tempFilePath, FileMode.Create, FileAccess.Write, 
                        FileShare.None, BufferSize, FileOptions.WriteThrough);
                    
                    // The loop only ends when a write throws IOException with less than one write
                    // of free space left, i.e. a full disk; any other write error fails the wipe,
                    // and cancellation leaves through the token checks.
                    while (true)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        
                        try
                        {
                            await fs.WriteAsync(pattern, cancellationToken);
                            bytesWritten += pattern.Length;
                            
                            // bytesWritten grows in 1 MB steps, so this condition holds at exactly
                            // 100 MB, 200 MB and so on.
                            if (bytesWritten % (100 * BufferSize) == 0) // Report every 100MB
                            {
                                progress?.Report(new WipeProgress
                                {
                                    CurrentOperation = $"Pass {pass} of {passes}",
                                    CurrentPass = pass,
                                    TotalPasses = passes,
                                    BytesWritten = bytesWritten,
                                    ProgressPercentage = (double)bytesWritten / freeSpace * 100
                                });
                            }
                        }
                        catch (IOException) when (driveInfo.AvailableFreeSpace < BufferSize)
                        {
                            // Disk full - expected behavior
                            break;
                        }
                    }
                    
                    // If the disk is full this flush can throw IOException too, which the outer
                    // catch swallows; so does creating the fill file on a full disk.
                    await fs.FlushAsync(cancellationToken);
                }
                catch (IOException) when (driveInfo.AvailableFreeSpace < BufferSize)
                {
                    // Disk full is expected
                }
                finally
                {
                    // Delete the temp file
                    try
                    {
                        // The file is deleted after every pass, even a failed one, so its space is
                        // freed and the next pass fills it again from the start.
                        if (File.Exists(tempFilePath))
                            File.Delete(tempFilePath);
                    }
                    catch { }
                }
                
                // BytesWiped adds up all passes, so three passes over 2 GB of free space report
                // about 6 GB.
                result.BytesWiped += bytesWritten;
            }
            
            Logger.Information("Free space wipe complete: {Bytes} bytes", result.BytesWiped);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported in the result rather than rethrown.
            result.Success = false;
            result.ErrorMessage = "Wipe was cancelled";
        }
        catch (Exception ex)
        {
            // Any other error, including an IOException thrown while free space is still at least
            // one buffer, ends all passes and fails the wipe.
            Logger.Error(ex, "Error during free space wipe");
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }
        finally
        {
            // Cleanup temp file if it still exists
            try
            {
                // Runs on success, error and cancellation alike; a delete failure is ignored so
                // cleanup cannot change the result.
                if (File.Exists(tempFilePath))
                    File.Delete(tempFilePath);
            }
            catch { }
        }
        
        result.Duration = DateTime.Now - startTime;
        return result;
    }
    
    /// <summary>
    /// Securely deletes specific files.
    /// </summary>
    public async Task<WipeResult> SecureDeleteFilesAsync(
        IEnumerable<string> filePaths,
        WipeMethod method,
        IProgress<WipeProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var startTime = DateTime.Now;
        var result = new WipeResult { Success = true };
        var passes = GetPassCount(method);
        // The paths are materialized once so the total count and the loop see the same sequence.
        var files = filePaths.ToList();
        var totalFiles = files.Count;
        // The continue for a missing path skips the increment at the end of the loop, so only
        // files that existed are counted here, whether or not they succeeded.
        var processedFiles = 0;
        
        foreach (var filePath in files)
        {
            // This check is outside the per-file try, so a cancellation seen here throws out of
            // the method with no result.
            cancellationToken.ThrowIfCancellationRequested();
            
            try
            {
                // A missing path is skipped without counting as deleted, so it alone makes Success
                // false.
                if (!File.Exists(filePath))
                    continue;
                
                var fileInfo = new FileInfo(filePath);
                var fileSize = fileInfo.Length;
                
                // Progress is reported before each file is wiped: 2 files processed of 8 gives 25.
                progress?.Report(new WipeProgress
                {
                    CurrentOperation = $"Wiping: {Path.GetFileName(filePath)}",
                    CurrentPass = 0,
                    TotalPasses = passes,
                    ProgressPercentage = (double)processedFiles / totalFiles * 100
                });
                
                // Clear readonly attribute
                if (fileInfo.IsReadOnly)
                    fileInfo.IsReadOnly = false;
                
                // Overwrite file content multiple times
                for (var pass = 1; pass <= passes; pass++)
                {
                    // Inside the per-file try, a cancellation here is caught by the per-file catch
                    // and logged as a failure. The method then throws at the next file's check, or
                    // returns normally if this was the last file.
                    cancellationToken.ThrowIfCancellationRequested();
                    
                    var pattern = GetWipePattern(method, pass);
                    
                    // Opening with Open and writing from offset 0 overwrites the existing bytes in
                    // place each pass; write-through sends them to the disk before the truncate.
                    using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Write, FileShare.None,
                        BufferSize, FileOptions.WriteThrough);
                    // Each pass overwrites exactly the length read before the passes began.
                    var remaining = fileSize;
                    
                    while (remaining > 0)
                    {
                        // The cast cannot overflow because the value is at most 1 MB. A 2.5 MB
                        // file gets two full writes and one of 0.5 MB, and a zero-byte file gets
                        // none.
                        var toWrite = (int)Math.Min(pattern.Length, remaining);
                        await fs.WriteAsync(pattern, 0, toWrite, cancellationToken);
                        remaining -= toWrite;
                    }
                    
                    await fs.FlushAsync(cancellationToken);
                }
                
                // Truncate file to 0 bytes
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Write))
                {
                    // Each pass's stream is disposed at the end of its loop iteration, so this new
                    // stream can open the file even though the pass streams used FileShare.None.
                    fs.SetLength(0);
                    await fs.FlushAsync(cancellationToken);
                }
                
                // Rename to random name (makes metadata recovery harder)
                var directory = Path.GetDirectoryName(filePath) ?? string.Empty;
                // Path.GetRandomFileName yields a random name in the same directory, so the move
                // stays within that folder.
                var newName = Path.Combine(directory, Path.GetRandomFileName());
                try
                {
                    // If the rename fails, the original path is deleted instead, so the file is
                    // still removed.
                    File.Move(filePath, newName);
                }
                catch
                {
                    newName = filePath;
                }
                // If Delete throws, the per-file catch treats the file as not deleted, even though
                // its content has already been overwritten and truncated.
                File.Delete(newName);
                
                result.FilesDeleted++;
                // Unlike the free-space wipe, each file's size is counted once, however many
                // passes were written.
                result.BytesWiped += fileSize;
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "Failed to securely delete: {Path}", filePath);
            }
            
            processedFiles++;
        }
        
        // Success requires every listed path to be deleted, so a missing path or a failure makes
        // it false; an empty list gives true, since 0 equals 0.
        result.Success = result.FilesDeleted == totalFiles;
        result.Duration = DateTime.Now - startTime;
        
        return result;
    }
    
    private int GetPassCount(WipeMethod method)
    {
        // Any WipeMethod value not listed falls back to a single pass.
        return method switch
        {
            WipeMethod.Simple => 1,
            WipeMethod.DoD3Pass => 3,
            WipeMethod.DoD7Pass => 7,
            WipeMethod.Gutmann => 35,
            _ => 1
        };
    }
    
    /// <summary>
    /// Builds a new 1 MB buffer for one pass. DoD3Pass writes zeros, then 0xFF, then random bytes.
    /// DoD7Pass repeats that trio over passes 1-3 and 4-6 and ends with a seventh random pass. A
    /// pass or method that matches no case leaves the buffer all zero, since a new array starts
    /// zeroed.
    /// </summary>
    private byte[] GetWipePattern(WipeMethod method, int pass)
    {
        var pattern = new byte[BufferSize];
        
        switch (method)
        {
            case WipeMethod.Simple:
                // Single pass with zeros
                Array.Fill(pattern, (byte)0x00);
                break;
                
            case WipeMethod.DoD3Pass:
                // DoD 5220.22-M standard: 3 passes
                switch (pass)
                {
                    case 1:
                        Array.Fill(pattern, (byte)0x00); // Write zeros
                        break;
                    case 2:
                        Array.Fill(pattern, (byte)0xFF); // Write ones
                        break;
                    case 3:
                        RandomNumberGenerator.Fill(pattern); // Write random
                        break;
                }
                break;
                
            case WipeMethod.DoD7Pass:
                // Extended DoD: 7 passes
                switch (pass)
                {
                    case 1:
                    case 4:
                        Array.Fill(pattern, (byte)0x00);
                        break;
                    case 2:
                    case 5:
                        Array.Fill(pattern, (byte)0xFF);
                        break;
                    case 3:
                    case 6:
                    case 7:
                        RandomNumberGenerator.Fill(pattern);
                        break;
                }
                break;
                
            case WipeMethod.Gutmann:
                // Gutmann method: 35 passes with specific patterns
                if (pass <= 4 || pass >= 32)
                {
                    // Random passes
                    RandomNumberGenerator.Fill(pattern);
                }
                else
                {
                    // Fixed patterns for passes 5-31
                    var fixedPattern = GetGutmannPattern(pass);
                    // 1,048,576 is not a multiple of 3: 349,525 full copies fill 1,048,575 bytes,
                    // and the last copy writes a single byte.
                    for (var i = 0; i < pattern.Length; i += fixedPattern.Length)
                    {
                        var len = Math.Min(fixedPattern.Length, pattern.Length - i);
                        Array.Copy(fixedPattern, 0, pattern, i, len);
                    }
                }
                break;
        }
        
        return pattern;
    }
    
    /// <summary>
    /// Returns the three-byte sequence for one pass; any pass outside 5-31 gets three zero bytes,
    /// though GetWipePattern only calls this for 5 to 31.
    /// </summary>
    private byte[] GetGutmannPattern(int pass)
    {
        // Simplified Gutmann patterns
        return pass switch
        {
            5 => new byte[] { 0x55, 0x55, 0x55 },
            6 => new byte[] { 0xAA, 0xAA, 0xAA },
            7 => new byte[] { 0x92, 0x49, 0x24 },
            8 => new byte[] { 0x49, 0x24, 0x92 },
            9 => new byte[] { 0x24, 0x92, 0x49 },
            10 => new byte[] { 0x00, 0x00, 0x00 },
            11 => new byte[] { 0x11, 0x11, 0x11 },
            12 => new byte[] { 0x22, 0x22, 0x22 },
            13 => new byte[] { 0x33, 0x33, 0x33 },
            14 => new byte[] { 0x44, 0x44, 0x44 },
            15 => new byte[] { 0x55, 0x55, 0x55 },
            16 => new byte[] { 0x66, 0x66, 0x66 },
            17 => new byte[] { 0x77, 0x77, 0x77 },
            18 => new byte[] { 0x88, 0x88, 0x88 },
            19 => new byte[] { 0x99, 0x99, 0x99 },
            20 => new byte[] { 0xAA, 0xAA, 0xAA },
            21 => new byte[] { 0xBB, 0xBB, 0xBB },
            22 => new byte[] { 0xCC, 0xCC, 0xCC },
            23 => new byte[] { 0xDD, 0xDD, 0xDD },
            24 => new byte[] { 0xEE, 0xEE, 0xEE },
            25 => new byte[] { 0xFF, 0xFF, 0xFF },
            26 => new byte[] { 0x92, 0x49, 0x24 },
            27 => new byte[] { 0x49, 0x24, 0x92 },
            28 => new byte[] { 0x24, 0x92, 0x49 },
            29 => new byte[] { 0x6D, 0xB6, 0xDB },
            30 => new byte[] { 0xB6, 0xDB, 0x6D },
            31 => new byte[] { 0xDB, 0x6D, 0xB6 },
            _ => new byte[] { 0x00, 0x00, 0x00 }
        };
    }
}
