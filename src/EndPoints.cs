/*
 * Exposes the scanner app's HTTP API as a Nancy module. A before-hook first rejects requests whose
 * API key or client address fails the configured checks. Routes then hand out buffered scan
 * images, report health, version and settings, and change single scan settings. All routes share
 * state through SharedResources: scans come from ScansBuf or CurrentScan, and settings are read
 * from and written to ConfigSettings. Each accepted change also sets SettingsRemotelyChanged and
 * pushes a message to the main window, and any path no route matches falls to the catch-all routes
 * at the end for a 404 JSON reply.
 */
using Nancy;
using Nancy.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Drawing.Imaging;
using Newtonsoft.Json.Linq;

namespace TelneDex
{
    public class EndPoints : NancyModule
    {
        /// <summary>
        /// Returns true when the client address may call the API. A missing or empty whitelist
        /// admits every address. Matching is an exact string compare that ignores case, so ranges
        /// or masks in the list match nothing but themselves.
        /// </summary>
        internal static bool IsIpWhitelisted(string ipAddress)
        {
            var whitelist = SharedResources.ConfigSettings.IPWhitelist;

            if (whitelist == null || whitelist.Count == 0)
            {
                return true;
            }

            // Copying keeps the loopback additions below out of the configured list itself.
            var allowedAddresses = new List<string>(whitelist);
            //If 127.0.0.1 is in the IPWhitelist, then automatically add 'localhost' possibility also...

            var localAddresses = new List<string>() { "127.0.0.1", "::1", "localhost" };
            if (localAddresses.Intersect(allowedAddresses, StringComparer.OrdinalIgnoreCase).Count() > 0)
            {
                //We have IpAddress in list..
                allowedAddresses.AddRange(localAddresses);
            }

            // Duplicates from the AddRange above do no harm, as Contains only asks whether a match
            // exists.
            return allowedAddresses.Contains(ipAddress, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compares the supplied key with the configured one by ordinal, case-sensitive equality. A
        /// null or empty configured key turns the check off, so any key, or none, passes. Otherwise
        /// a missing header (null) fails.
        /// </summary>
        internal static bool IsApiKeyValid(string keyToTest)
        {
            var allowedKey = SharedResources.ConfigSettings.APIKey;

            if (allowedKey == null || allowedKey == string.Empty)
            {
                return true;
            }

            return allowedKey == keyToTest;
        }

        public EndPoints()
        {
            // Runs before every route, catch-alls included. Returning a response stops routing,
            // and returning null lets the matched route run. The key is checked before the
            // address, so a bad key gets 401 even from an address that would also earn a 403.
            Before += context =>
            {
                // Only the first value of the header is used, and a missing header yields null.
                var apiKey = context.Request.Headers["ApiKey"].FirstOrDefault();
                if (!IsApiKeyValid(apiKey))
                {
                    var errorJson = new { error = "Invalid API Key" };
                    // Both refusals also show their error text in orange on the main window.
                    SharedResources.FormApp.StatusText = errorJson.error;
                    SharedResources.FormApp.StatusColor = System.Drawing.Color.Orange;
                    return Response.AsJson(errorJson, HttpStatusCode.Unauthorized);
                }

                // The address is compared as Nancy reports it, so it must appear in the whitelist
                // in that exact textual form.
                if (!IsIpWhitelisted(context.Request.UserHostAddress))
                {
                    var errorJson = new { error = "IP Address not whitelisted" };
                    SharedResources.FormApp.StatusText = errorJson.error;
                    SharedResources.FormApp.StatusColor = System.Drawing.Color.Orange;
                    return Response.AsJson(errorJson, HttpStatusCode.Forbidden);
                }

                return null;
            };

            // The image type is part of the literal path, as in GET /scanImage/type=png. Each
            // successful call hands out the oldest buffered scan, or CurrentScan when nothing is
            // queued, as PNG or JPEG bytes with its metadata in headers.
            Get("/scanImage/type={imageType}", parameters =>
            {
                try
                {
                    // An early exit taken outside the lock; the branch inside the lock chooses the
                    // source again.
                    if (SharedResources.ScansBuf.Count == 0 && SharedResources.CurrentScan == null)
                    {
                        var responseJson = new { status = "error", message = "No image available" };
                        return Response.AsJson(responseJson, HttpStatusCode.InternalServerError);
                    }

                    byte[] imageContent;

                    var imageType = (string)parameters.imageType;
                    // Only the exact lowercase strings "jpg" and "png" pass. "JPG" or "jpeg" get
                    // this error, reported as 500, not 400.
                    if (imageType != "jpg" && imageType != "png")
                    {
                        var responseJson = new { status = "error", message = "Error - invalid image type specified : " + imageType };
                        return Response.AsJson(responseJson, HttpStatusCode.InternalServerError);
                    }

                    // One request at a time takes the oldest scan, saves its bitmap and removes it, and the
                    // scanner waits to add a scan meanwhile, so each scan is handed out once.
                    lock (SharedResources.ScansBuf.SyncRoot)
                    {
                        Scan oldestScan;
                        // The queue takes priority; CurrentScan is used only when the buffer holds
                        // nothing.
                        if (SharedResources.ScansBuf.Count > 0)
                        {
                            oldestScan = SharedResources.ScansBuf.GetOldest();
                        }
                        else
                        {
                            oldestScan = SharedResources.CurrentScan;
                        }

                        // The bitmap is encoded into a byte array while the lock is held. The
                        // response body then no longer depends on the Scan object after it is
                        // removed and the lock released.
                        using (MemoryStream ms = new MemoryStream())
                        {
                            if (imageType == "png")
                            {
                                oldestScan.ScanImage.Save(ms, ImageFormat.Png);
                            }
                            else
                            {
                                oldestScan.ScanImage.Save(ms, ImageFormat.Jpeg);
                            }
                            imageContent = ms.ToArray();
                        }

                        // The Contents delegate writes the captured bytes when Nancy sends the
                        // response, after this handler has returned.
                        var response = new Response
                        {
                            ContentType = imageType == "png" ? "image/png" : "image/jpeg",
                            Contents = stream =>
                            {
                                stream.Write(imageContent, 0, imageContent.Length);
                            }
                        };

                        // Removal comes before the headers are built, so ImagesLeftCount reports
                        // what remains. With 3 scans queued, the caller gets the oldest and a
                        // count of 2.
                        SharedResources.ScansBuf.RemoveOldest();

                        // Metadata travels in custom headers because the body carries only image
                        // bytes. A null barcode is sent as an empty string.
                        response.Headers.Add("ScanPrint-ImageTimeStamp", oldestScan.TimeStamp.ToString());
                        response.Headers.Add("ScanPrint-ScannerID", oldestScan.ScannerId);
                        response.Headers.Add("ScanPrint-ImagesLeftCount", SharedResources.ScansBuf.Count.ToString());
                        response.Headers.Add("ScanPrint-BarcodeValue", oldestScan.Barcode ?? string.Empty);

                        return response;
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, such as an encoding error, is written to the console and
                    // returned as a 500 carrying the exception message.
                    var responseJson = new { status = "error", message = ex.Message };
                    Console.WriteLine(responseJson.message);
                    return Response.AsJson(responseJson, HttpStatusCode.InternalServerError);
                }
            });

            // Replies with the local date and time in the machine's long formats, so the text
            // varies with culture. NancyWebHost's health timer polls this route.
            Get("/health", parameters =>
            {
                var now = DateTime.Now;
                var message = now.ToLongDateString() + ":" + now.ToLongTimeString();
                var responseJson = new { status = "success", message = "Health OK at : " + message };

                return Response.AsJson(responseJson, HttpStatusCode.OK);
            });

            Get("/version", parameters =>
            {
                // The version comes from the running assembly's metadata and is also written to
                // the console.
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                var responseJson = new { status = "success", message = "Version is " + version.ToString() };
                Console.WriteLine(responseJson.message);

                return Response.AsJson(responseJson, HttpStatusCode.OK);
            });

            Get("/config", parameters =>
            {
                var settings = SharedResources.ConfigSettings;
                // Each member of the anonymous object takes its setting's name, so the JSON keys
                // match the Settings property names. Only the listed settings are sent; the API
                // key, IP whitelist, base URL, port and CORS origins are not among them.
                var jsonObject = new
                {
                    status = "success",
                    message = "Retrived current configuration settings OK: ",
                    settings.ShouldRunHidden,
                    settings.ShowReHideWarning,
                    settings.DisbleSettingsMenu,
                    settings.ScannerID,
                    settings.RawScanFilesLocation,
                    settings.ScanSaveWarningTimeOut,
                    settings.DefaultMarginsPercent,
                    settings.ApiPingInterval,
                    settings.UseHttps,
                    settings.Gamma,
                    settings.DpiValue,
                    settings.ScanModePixelsDepth,
                    settings.AutoCropScans,
                    settings.AutoDeskew,
                    settings.AutoFillBlackEdges,
                    settings.CropEdgeTolerance,
                    settings.MaxFillBlackEdgeWidth,
                    settings.HoriZontalCropBorder,
                    settings.VerticalCropBorder,
                    settings.CropNoiseFilterSize,
                    settings.RemoveWhiteSpecks,
                    settings.ForceScans,
                    settings.DoBarcodeSearch
                };

                // Even a read of the configuration posts its message to the main window.
                SharedResources.FormApp.UpdateScannerConfig(jsonObject.message);

                return Response.AsJson(jsonObject, HttpStatusCode.OK);
            });

            Put("/dPI", parameters =>
            {
                try
                {
                    // The body must be a bare integer equal to the numeric value of a defined DPI
                    // member. A member's name as text fails int.TryParse, and any other number
                    // fails IsDefined. Both cases return 400 and leave the setting untouched.
                    if (int.TryParse(Request.Body.AsString(), out int settingNum)
                         && Enum.IsDefined(typeof(DPI), settingNum))
                    {
                        SharedResources.ConfigSettings.DpiValue = (DPI)settingNum;
                        // Marks the settings as changed over the API. This module only ever sets
                        // the flag and never clears it.
                        SharedResources.SettingsRemotelyChanged = true;

                        // The message is built from the stored value, so it shows the enum
                        // member's name rather than the number that was sent.
                        var responseJson = new { status = "success", message = "DPI remotely set to " + $"{SharedResources.ConfigSettings.DpiValue}" };
                        SharedResources.FormApp.UpdateScannerConfig(responseJson.message);
                        return Response.AsJson(responseJson, HttpStatusCode.OK);
                    }
                    else
                    {
                        var responseJson = new { status = "error", message = "invalid dpi setting : " + Request.Body.AsString() };
                        return Response.AsJson(responseJson, HttpStatusCode.BadRequest);
                    }
                }
                catch (Exception ex)
                {
                    var responseJson = new { status = "error", message = ex.Message };
                    return Response.AsJson(responseJson, HttpStatusCode.InternalServerError);
                }
            });

            Put("/scanPixelDepth", parameters =>
            {
                try
                {
                    // Same shape as /dPI, but checked against the ScanModePixels enum.
                    if (int.TryParse(Request.Body.AsString(), out int settingNum)
                        && Enum.IsDefined(typeof(ScanModePixels), settingNum))
                    {
                        SharedResources.ConfigSettings.ScanModePixelsDepth = (ScanModePixels)settingNum;
                        SharedResources.SettingsRemotelyChanged = true;

                        var responseJson = new { status = "success", message = "ScanMode Pixel Depth remotely set to " + $"{SharedResources.ConfigSettings.ScanModePixelsDepth}" };
                        SharedResources.FormApp.UpdateScannerConfig(responseJson.message);
                        return Response.AsJson(responseJson, HttpStatusCode.OK);
                    }
                    else
                    {
                        var responseJson = new { status = "error", message = "invalid scan mode pixel Depth setting : " + Request.Body.AsString() };
                        return Response.AsJson(responseJson, HttpStatusCode.BadRequest);
                    }
                }
                catch (Exception ex)
                {
                    var responseJson = new { status = "error", message = ex.Message };
                    return Response.AsJson(responseJson, HttpStatusCode.InternalServerError);
                }
            });

            Put("/gamma", parameters =>
            {
                try
                {
                    // Accepts 0 to 100 inclusive. "100" is stored, "101" or "-1" get 400, and
                    // "1.5" fails the integer parse.
                    if (int.TryParse(Request.Body.AsString(), out int settingNum)
                        && settingNum >= 0 && settingNum <= 100)
                    {
                        SharedResources.ConfigSettings.Gamma = settingNum;
                        SharedResources.SettingsRemotelyChanged = true;

                        var responseJson = new { status = "success", message = "Scan gamma remotely set to " + $"{SharedResources.ConfigSettings.Gamma}" };
                        SharedResources.FormApp.UpdateScannerConfig(responseJson.message);
                        return Response.AsJson(responseJson, HttpStatusCode.OK);
                    }
                    else
                    {
                        var responseJson = new { status = "error", message = "invalid gamma value setting : " + Request.Body.AsString() };
                        return Response.AsJson(responseJson, HttpStatusCode.BadRequest);
                    }
                }
                catch (Exception ex)
                {
                    var responseJson = new { status = "error", message = ex.Message };
                    return Response.AsJson(responseJson, HttpStatusCode.InternalServerError);
                }
            });

            Put("/autoCropScans", parameters =>
            {
                try
                {
                    // The boolean routes from here on share this shape. bool.TryParse takes "true"
                    // or "false" in any case, with surrounding whitespace allowed. "1", "yes" or
                    // an empty body get 400.
                    if (bool.TryParse(Request.Body.AsString(), out bool settingVal))
                    {
                        SharedResources.ConfigSettings.AutoCropScans = settingVal;
                        SharedResources.SettingsRemotelyChanged = true;

                        var responseJson = new { status = "success", message = "Auto Cropping of Scans remotely set to " + $"{SharedResources.ConfigSettings.AutoCropScans}" };
                        SharedResources.FormApp.UpdateScannerConfig(responseJson.message);
                        return Response.AsJson(responseJson, HttpStatusCode.OK);
                    }
                    else
                    {
                        var responseJson = new { status = "error", message = "Auto Cropping of Scans value setting : " + Request.Body.AsString() };
                        return Response.AsJson(responseJson, HttpStatusCode.BadRequest);
                    }
                }
                catch (Exception ex)
                {
                    // Only exceptions reach this 500 path; a body that merely fails to parse was
                    // already answered with 400 above.
                    var responseJson = new { status = "error", message = ex.Message };
                    return Response.AsJson(responseJson, HttpStatusCode.InternalServerError);
                }
            });

            Put("/autoDeskew", parameters =>
            {
                try
                {
                    if (bool.TryParse(Request.Body.AsString(), out bool settingVal))
                    {
                        SharedResources.ConfigSettings.AutoDeskew = settingVal;
                        SharedResources.SettingsRemotelyChanged = true;

                        var responseJson = new { status = "success", message = "Auto Deskewing of Scans remotely set to " + $"{SharedResources.ConfigSettings.AutoDeskew}" };
                        SharedResources.FormApp.UpdateScannerConfig(responseJson.message);
                        return Response.AsJson(responseJson, HttpStatusCode.OK);
                    }
                    else
                    {
                        var responseJson = new { status = "error", message = "Auto Deskewing of Scans value setting : " + Request.Body.AsString() };
                        return Response.AsJson(responseJson, HttpStatusCode.BadRequest);
                    }
                }
                catch (Exception ex)
                {
                    var responseJson = new { status = "error", message = ex.Message };
                    return Response.AsJson(responseJson, HttpStatusCode.InternalServerError);
                }
            });

            Put("/autoFillBlackEdges", parameters =>
            {
                try
                {
                    if (bool.TryParse(Request.Body.AsString(), out bool settingVal))
                    {
                        SharedResources.ConfigSettings.AutoFillBlackEdges = settingVal;
                        SharedResources.SettingsRemotelyChanged = true;

                        var responseJson = new { status = "success", message = "Auto Filling of Scan edges remotely set to " + $"{SharedResources.ConfigSettings.AutoFillBlackEdges}" };
                        SharedResources.FormApp.UpdateScannerConfig(responseJson.message);
                        return Response.AsJson(responseJson, HttpStatusCode.OK);
                    }
                    else
                    {
                        var responseJson = new { status = "error", message = "Auto Filling of Scan edges value setting : " + Request.Body.AsString() };
                        return Response.AsJson(responseJson, HttpStatusCode.BadRequest);
                    }
                }
                catch (Exception ex)
                {
                    var responseJson = new { status = "error", message = ex.Message };
                    return Response.AsJson(responseJson, HttpStatusCode.InternalServerError);
                }
            });

            Put("/forceScans", parameters =>
            {
                try
                {
                    if (bool.TryParse(Request.Body.AsString(), out bool settingVal))
                    {
                        SharedResources.ConfigSettings.ForceScans = settingVal;
                        SharedResources.SettingsRemotelyChanged = true;

                        var responseJson = new { status = "success", message = "Force Scans remotely set to " + $"{SharedResources.ConfigSettings.ForceScans}" };
                        SharedResources.FormApp.UpdateScannerConfig(responseJson.message);
                        return Response.AsJson(responseJson, HttpStatusCode.OK);
                    }
                    else
                    {
                        var responseJson = new { status = "error", message = "Force Scans value setting : " + Request.Body.AsString() };
                        return Response.AsJson(responseJson, HttpStatusCode.BadRequest);
                    }
                }
                catch (Exception ex)
                {
                    var responseJson = new { status = "error", message = ex.Message };
                    return Response.AsJson(responseJson, HttpStatusCode.InternalServerError);
                }
            });

            Put("/removeWhiteSpecks", parameters =>
            {
                try
                {
                    if (bool.TryParse(Request.Body.AsString(), out bool settingVal))
                    {
                        SharedResources.ConfigSettings.RemoveWhiteSpecks = settingVal;
                        SharedResources.SettingsRemotelyChanged = true;

                        var responseJson = new { status = "success", message = "RemoveWhiteSpecks in scans remotely set to " + $"{SharedResources.ConfigSettings.RemoveWhiteSpecks}" };
                        SharedResources.FormApp.UpdateScannerConfig(responseJson.message);
                        return Response.AsJson(responseJson, HttpStatusCode.OK);
                    }
                    else
                    {
                        var responseJson = new { status = "error", message = "RemoveWhiteSpecks in scans value setting : " + Request.Body.AsString() };
                        return Response.AsJson(responseJson, HttpStatusCode.BadRequest);
                    }
                }
                catch (Exception ex)
                {
                    var responseJson = new { status = "error", message = ex.Message };
                    return Response.AsJson(responseJson, HttpStatusCode.InternalServerError);
                }
            });

            //Catch all syle...
            Get("/{catchAll*}", parameters =>
            {
                var responseJson = new { message = "Endpoint not found -- " + Request.Url };
                return Response.AsJson(responseJson, HttpStatusCode.NotFound);
            });

            // There are no real POST routes, so every POST that passes the before-hook ends here.
            Post("/{catchAll*}", parameters =>
            {
                var responseJson = new { message = "Endpoint not found -- " + Request.Url };
                return Response.AsJson(responseJson, HttpStatusCode.NotFound);
            });

            // A PUT to any path other than the setting routes above gets this 404.
            Put("/{catchAll*}", parameters =>
            {
                var responseJson = new { message = "Endpoint not found -- " + Request.Url };
                return Response.AsJson(responseJson, HttpStatusCode.NotFound);
            });

        }
    }
}
