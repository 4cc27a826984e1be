using System;
using System.Runtime.InteropServices;
using Lorretor.GenApi;


namespace Lorretor {

  /// <summary>
  /// Thin wrappers over the native polarization functions: each call passes image handles in, turns
  /// a non-success LorretorError into an exception through ErrorHandling.ManageError, and wraps every
  /// returned handle in a new LorretorImage.
  /// </summary>
  public static class Polarization {

    [DllImport("libLorretorApiC.so")]
    private static extern LorretorError ExtractPolarComponent(IntPtr hImage, PolarComponent component, PolarDemosaicingAlgorithm algorithm, ref IntPtr hComponent);

    [DllImport("libLorretorApiC.so")]
    private static extern LorretorError ExtractAllPolarComponents(IntPtr hImage, PolarDemosaicingAlgorithm algorithm, ref PolarComponentsPtr componentsMono);

    [DllImport("libLorretorApiC.so")]
    private static extern LorretorError ExtractAllPolarComponentsColor(IntPtr hImage, PolarDemosaicingAlgorithm algorithm, ref PolarComponentsColorPtr componentsColor);

    [DllImport("libLorretorApiC.so")]
    private static extern LorretorError ComputeStokesS0(ref PolarComponentsPtr polarComponents, ref IntPtr hS0);

    [DllImport("libLorretorApiC.so")]
    private static extern LorretorError ComputeStokesS1(ref PolarComponentsPtr polarComponents, ref IntPtr hS1);

    [DllImport("libLorretorApiC.so")]
    private static extern LorretorError ComputeStokesS2(ref PolarComponentsPtr polarComponents, ref IntPtr hS2);

    [DllImport("libLorretorApiC.so")]
    private static extern LorretorError ComputeAllStokes(ref PolarComponentsPtr polarComponents, ref StokesVectorsPtr stokesVectors);

    [DllImport("libLorretorApiC.so")]
    private static extern LorretorError ComputeAoLP(ref StokesVectorsPtr stokesVectors, ref IntPtr hImageAoLP);

    [DllImport("libLorretorApiC.so")]
    private static extern LorretorError ComputeDoLP(ref StokesVectorsPtr stokesVectors, ref IntPtr hImageDoLP);

    [DllImport("libLorretorApiC.so")]
    private static extern LorretorError ComputeIntensity(ref StokesVectorsPtr stokesVectors, PfncFormat pixelFormat, ref IntPtr hIntensity);

    [DllImport("libLorretorApiC.so")]
    private static extern LorretorError ComputePolarQuadrantsImage(IntPtr hImage, ref IntPtr hPolarQuadrants);

    [DllImport("libLorretorApiC.so")]
    private static extern LorretorError InstantComputeAoLP(IntPtr hImage, PolarDemosaicingAlgorithm algorithm, ref IntPtr hImageAoLP);

    [DllImport("libLorretorApiC.so")]
    private static extern LorretorError InstantComputeDoLP(IntPtr hImage, PolarDemosaicingAlgorithm algorithm, ref IntPtr hImageDoLP);

    [DllImport("libLorretorApiC.so")]
    private static extern LorretorError InstantComputeIntensity(IntPtr hImage, PolarDemosaicingAlgorithm algorithm, ref IntPtr hIntensity);

    // The image's handler can not be null, since they are created by the Lorretor LorretorLib Api.
    // It is assumed that the image passed as argument has the following PfncFormat:
    //  Mono8/16, 
    public static IImage ExtractPolarComponent(IImage image, PolarComponent component, PolarDemosaicingAlgorithm algorithm)
    {
      // Starts as zero so that, if the native call fails, the exception is thrown before a wrapper
      // is built around an unset handle.
      IntPtr handlePolarComponent = IntPtr.Zero;
      // A non-LorretorImage argument becomes null through "as" and makes FromImageToPtr throw before
      // any native call is made.
      ErrorHandling.ManageError(ExtractPolarComponent(FromImageToPtr(image as LorretorImage), component, algorithm, ref handlePolarComponent));
      return new LorretorImage(handlePolarComponent);
    }

    // The image's handler can not be null, since they are created by the Lorretor LorretorLib Api
    public static PolarComponents ExtractAllPolarComponents(IImage image, PolarDemosaicingAlgorithm algorithm)
    {
      // The struct's handle fields start zeroed, and the native call fills in all four angle
      // handles.
      PolarComponentsPtr polarComponentsPtr = new PolarComponentsPtr();
      ErrorHandling.ManageError(ExtractAllPolarComponents(FromImageToPtr(image as LorretorImage), algorithm, ref polarComponentsPtr));
      // Each returned handle gets its own LorretorImage, so the caller owns four images and should
      // dispose them through PolarComponents.Dispose.
      return ToPolarComponents(polarComponentsPtr);
    }

    // The image's handler can not be null, since they are created by the Lorretor LorretorLib Api
    public static PolarComponentsColor ExtractAllPolarComponentsColor(IImage image, PolarDemosaicingAlgorithm algorithm)
    {
      PolarComponentsColorPtr polarComponentsColorPtr = new PolarComponentsColorPtr();
      // This is filled only after the native call succeeds; if the call fails, no wrappers are
      // created for the three channels.
      PolarComponentsColor polarComponentsColor = new PolarComponentsColor();
      ErrorHandling.ManageError(ExtractAllPolarComponentsColor(FromImageToPtr(image as LorretorImage), algorithm, ref polarComponentsColorPtr));
      // Each colour channel carries its own set of four angle handles and is wrapped one channel
      // at a time, giving twelve images in all.
      polarComponentsColor.RedComponents = ToPolarComponents(polarComponentsColorPtr.RedComponents);
      polarComponentsColor.GreenComponents = ToPolarComponents(polarComponentsColorPtr.GreenComponents);
      polarComponentsColor.BlueComponents = ToPolarComponents(polarComponentsColorPtr.BlueComponents);
      return polarComponentsColor;
    }

    // The PolarComponents interface should be created in 2 possible ways:
    //  - From the ‘PolarComponents’ Lorretor ImageLib structure, which already assumes that the images should be polarized.
    //  - From a polar raw image, with an specific pixel format that must be passed ad specified how to do so.
    // It is assumed that the PolarComponents given as parameters, have the following PfncFormats
    //  Mono8, Mono16, BayerRG16 or BayerRG8
    // Output PfncFormat: Mono32
    public static IImage ComputeStokesS0(PolarComponents components)
    {
      // Only the handles are borrowed here: the caller's images are not copied and stay owned by
      // the caller, so they must not be disposed until the call returns.
      PolarComponentsPtr polarComponentsPtr = ToPolarComponentsPtr(components);

      IntPtr hImg = IntPtr.Zero;
      ErrorHandling.ManageError(ComputeStokesS0(ref polarComponentsPtr, ref hImg));
      return new LorretorImage(hImg);
    }

    // The PolarComponents interface should be created in 2 possible ways:
    //  - From the ‘PolarComponents’ Lorretor ImageLib structure, which already assumes that the images should be polarized.
    //  - From a polar raw image, with an specific pixel format that must be passed ad specified how to do so.
    //  In case the input images are integer, the result image type will be float
    public static IImage ComputeStokesS1(PolarComponents components)
    {
      PolarComponentsPtr polarComponentsPtr = ToPolarComponentsPtr(components);

      IntPtr hImg = IntPtr.Zero;
      ErrorHandling.ManageError(ComputeStokesS1(ref polarComponentsPtr, ref hImg));
      return new LorretorImage(hImg);
    }

    // The PolarComponents interface should be created in 2 possible ways:
    //  - From the ‘PolarComponents’ Lorretor ImageLib structure, which already assumes that the images should be polarized.
    //  - From a polar raw image, with an specific pixel format that must be passed ad specified how to do so.
    //  In case the input images are integer, the result image type will be float in order to represent the polarization angle
    public static IImage ComputeStokesS2(PolarComponents components)
    {
      PolarComponentsPtr polarComponentsPtr = ToPolarComponentsPtr(components);

      IntPtr hImg = IntPtr.Zero;
      ErrorHandling.ManageError(ComputeStokesS2(ref polarComponentsPtr, ref hImg));
      return new LorretorImage(hImg);
    }

    // The PolarComponents interface should be created in 2 possible ways:
    //  - From the ‘PolarComponents’ Lorretor ImageLib structure, which already assumes that the images should be polarized.
    //  - From a polar raw image, with an specific pixel format that must be passed ad specified how to do so.
    //  In case the input images are integer, the result image type will be float in order to represent the polarization angle
    public static StokesVectors ComputeAllStokes(PolarComponents components)
    {
      PolarComponentsPtr polarComponentsPtr = ToPolarComponentsPtr(components);
      // Zeroed out-structure that receives three new handles, one each for S0, S1 and S2.
      StokesVectorsPtr stokesVectorPtr = new StokesVectorsPtr();
      ErrorHandling.ManageError(ComputeAllStokes(ref polarComponentsPtr, ref stokesVectorPtr));
      // The caller owns the three returned images and should release them together through
      // StokesVectors.Dispose.
      return ToStokesVectors(stokesVectorPtr);
    }

    // It is assumed that the StokesVectors given as parameters, have the following PfncFormats:
    //  Mono32 
    //  In case the input images are integer types, the result image type will be float.
    // Output PfncFormat: Float32 in Radians.
    public static IImage ComputeAoLP(StokesVectors stokesVectors){
      
      StokesVectorsPtr stokesVectorPtr = ToStokesVectorsPtr(stokesVectors);

      IntPtr hImage = IntPtr.Zero;
      ErrorHandling.ManageError(ComputeAoLP(ref stokesVectorPtr, ref hImage));
      return new LorretorImage(hImage);
    }

    // It is assumed that the StokesVectors given as parameters, have the following PfncFormats:
    //  Mono32 
    //  In case the input images are integer types, the result image type will be float.
    // Result image Float32: From 0 (no polarization) to 1 (total polarization in all pixels).
    public static IImage ComputeDoLP(StokesVectors stokesVectors){
      
      StokesVectorsPtr stokesVectorPtr = ToStokesVectorsPtr(stokesVectors);

      IntPtr hImage = IntPtr.Zero;
      ErrorHandling.ManageError(ComputeDoLP(ref stokesVectorPtr, ref hImage));
      return new LorretorImage(hImage);
    }

    // It is assumed that the StokesVectors given as parameters, have the following PfncFormats:
    //  Mono32 
    public static IImage ComputeIntensity(StokesVectors stokesVectors, PfncFormat rawImagePixelFormat){

      StokesVectorsPtr stokesVectorPtr = ToStokesVectorsPtr(stokesVectors);

      IntPtr hImage = IntPtr.Zero;
      // The raw image's pixel format goes to the native library along with the Stokes vectors,
      // because the vectors alone do not carry it.
      ErrorHandling.ManageError(ComputeIntensity(ref stokesVectorPtr, rawImagePixelFormat, ref hImage));
      return new LorretorImage(hImage);
    }

    // Espected input pixel format: Mono8, Mono16, BayerRG16 or BayerRG8
    // Result image pixel format: RGB8
    public static IImage ComputePolarQuadrantsImage(IImage image) {
      IntPtr hPolarQuadrants = IntPtr.Zero;
      // Works directly on the raw image, with no demosaicing algorithm and no earlier component
      // extraction.
      ErrorHandling.ManageError(ComputePolarQuadrantsImage(FromImageToPtr(image as LorretorImage), ref hPolarQuadrants));
      return new LorretorImage(hPolarQuadrants);
    }

    // Computes the angle of linear polarization for a given polar raw image.
    // It is assumed that the image has the following PfncFormat: Mono8, Mono16, BayerRG16 or BayerRG8
    // Result expected PfncFormat: Float32 in Radias.
    public static IImage ComputeAoLP(IImage image, PolarDemosaicingAlgorithm algorithm) {

      IntPtr hImageAoLP = IntPtr.Zero;

      // Goes straight from the raw image to the result using the chosen demosaicing algorithm,
      // without exposing the intermediate components or Stokes vectors.
      ErrorHandling.ManageError(InstantComputeAoLP(FromImageToPtr(image as LorretorImage), algorithm, ref hImageAoLP));
      return new LorretorImage(hImageAoLP);
    }

    // Computes the degree of linear polarization for a given polar raw image.
    // It is assumed that the image has the following PfncFormat: Mono8, Mono16, BayerRG16 or BayerRG8
    // Result image Float32: From 0 (no polarization) to 1 (total polarization in all pixels)
    public static IImage ComputeDoLP(IImage image, PolarDemosaicingAlgorithm algorithm) {

      IntPtr hImageDoLP =  IntPtr.Zero;

      ErrorHandling.ManageError(InstantComputeDoLP(FromImageToPtr(image as LorretorImage), algorithm, ref hImageDoLP));
      return new LorretorImage(hImageDoLP);
    }

    // Computes the intensity image for a given polar raw image.
    // It is assumed that the image has the following PfncFormats: Mono8, Mono16, Bayer8 or BayerRG16
    // Result image Float32
    public static IImage ComputeIntensity(IImage image, PolarDemosaicingAlgorithm algorithm) {

        IntPtr hIntensity = IntPtr.Zero;

      ErrorHandling.ManageError(InstantComputeIntensity(FromImageToPtr(image as LorretorImage), algorithm, ref hIntensity));
      return new LorretorImage(hIntensity);
    }

    // Convert PolarComponentsPtr to PolarComponents
    private static PolarComponents ToPolarComponents(PolarComponentsPtr c)
    {
      PolarComponents polarComponents = new PolarComponents();
      polarComponents.P0 = new LorretorImage(c.P0);
      polarComponents.P45 = new LorretorImage(c.P45);
      polarComponents.P90 = new LorretorImage(c.P90);
      polarComponents.P135 = new LorretorImage(c.P135);
      return polarComponents;
    }
    
    // Convert PolarComponents to PolarComponentsPtr
    private static PolarComponentsPtr ToPolarComponentsPtr(PolarComponents components)
    {
      // All four images must be LorretorImage instances; the first one that is not stops the
      // conversion with an exception.
      PolarComponentsPtr polarComponentsPtr = new PolarComponentsPtr();
      polarComponentsPtr.P0 = FromImageToPtr(components.P0 as LorretorImage);
      polarComponentsPtr.P45 = FromImageToPtr(components.P45 as LorretorImage);
      polarComponentsPtr.P90 = FromImageToPtr(components.P90 as LorretorImage);
      polarComponentsPtr.P135 = FromImageToPtr(components.P135 as LorretorImage);
      return polarComponentsPtr;
    }

    // Convert StokesVectorsPtr to StokesVectors
    private static StokesVectors ToStokesVectors (StokesVectorsPtr stokesVectorPtr)
    {
      StokesVectors stokesVectors = new StokesVectors();
      stokesVectors.S0 = new LorretorImage(stokesVectorPtr.S0);
      stokesVectors.S1 = new LorretorImage(stokesVectorPtr.S1);
      stokesVectors.S2 = new LorretorImage(stokesVectorPtr.S2);
      
      return stokesVectors;
    }

    // Convert StokesVectors to StokesVectorsPtr
    private static StokesVectorsPtr ToStokesVectorsPtr (StokesVectors stokesVectors)
    {
      // S0, S1 and S2 must each be an LorretorImage, or the conversion throws.
      StokesVectorsPtr stokesVectorsPtr = new StokesVectorsPtr();
      stokesVectorsPtr.S0 = FromImageToPtr(stokesVectors.S0 as LorretorImage);
      stokesVectorsPtr.S1 = FromImageToPtr(stokesVectors.S1 as LorretorImage);
      stokesVectorsPtr.S2 = FromImageToPtr(stokesVectors.S2 as LorretorImage);
      
      return stokesVectorsPtr;
    }

    // Obtain the `Handle` for a Lorretor Image
    private static IntPtr FromImageToPtr(LorretorImage image){
      // Null here covers both a null argument and an IImage that is not an LorretorImage, since
      // callers pass the result of "as".
      if (image != null)
      {
        return image.Handle;
      }
      else
      {
        throw new LorretorRuntimeException("Invalid IImage to compute polarized values.");
      }
    }

  }
  /// <summary>
  /// A value type that holds references: copies share the same four images, so disposing more than
  /// one copy disposes the same images again. Dispose throws if any field is still null, as in a
  /// default instance.
  /// </summary>
  public struct PolarComponents : IDisposable
  {
    public IImage P0;
    public IImage P45;
    public IImage P90;
    public IImage P135;

    public void Dispose()
    {
      P0.Dispose();
      P45.Dispose();
      P90.Dispose();
      P135.Dispose();
    }
  }

  /// <summary>
  /// Disposes the channels in red, green, blue order; if one channel's Dispose throws, the channels
  /// after it are not released.
  /// </summary>
  public struct PolarComponentsColor : IDisposable
  {
    public PolarComponents RedComponents;
    public PolarComponents GreenComponents;
    public PolarComponents BlueComponents;

    public void Dispose()
    {
      RedComponents.Dispose();
      GreenComponents.Dispose();
      BlueComponents.Dispose();
    }
  }

  /// <summary>
  /// Like PolarComponents, a copy of this struct shares the same S0, S1 and S2 images, and every
  /// field must be set before Dispose is called.
  /// </summary>
  public struct StokesVectors : IDisposable
  {
    public IImage S0;
    public IImage S1;
    public IImage S2;

    public void Dispose()
    {
      S0.Dispose();
      S1.Dispose();
      S2.Dispose();
    }
  }

  [StructLayout(LayoutKind.Sequential)]
  internal struct PolarComponentsPtr
  {
    public IntPtr P0;
    public IntPtr P45;
    public IntPtr P90;
    public IntPtr P135;
  }

  [StructLayout(LayoutKind.Sequential)]
  internal struct PolarComponentsColorPtr
  {
    public PolarComponentsPtr RedComponents;
    public PolarComponentsPtr GreenComponents;
    public PolarComponentsPtr BlueComponents;
  }

  [StructLayout(LayoutKind.Sequential)]
  internal struct StokesVectorsPtr
  {
    public IntPtr S0;
    public IntPtr S1;
    public IntPtr S2;
  }

}
