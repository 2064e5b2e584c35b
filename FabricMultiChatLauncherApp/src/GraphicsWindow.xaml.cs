/*
 * Lets the user edit one launcher profile's graphics preferences and save them. The constructor
 * uses the profile flags (IsRtx, IsAmd, IsDx12, UsesRadiante) to choose option lists and panel
 * visibility, then calls Load with the stored preferences. Load pushes a GraphicsPreferences into
 * the controls. Collect reads the controls back into a new one, and each preset button combines
 * the two as Load(Collect() with changes). One combo box, DlssChoice, serves whichever upscaler is
 * active. The fields activeUpscaler, fsrMode and dlssMode remember the current provider and the
 * mode last picked for each, across list swaps. Nothing is written until Apply hands Collect() to
 * LauncherService.ApplyGraphics.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.IO;
namespace FabricMultiChat.Launcher.App;
public partial class GraphicsWindow:Window
{
/// <summary>
/// loading is true while Load fills controls. The selection handlers that check it return early, so
/// filling one control cannot trigger a preset or provider switch partway through the fill.
/// </summary>
private readonly LauncherService service;private readonly Profile profile;private bool loading=true;
/// <summary>
/// Set only by Stable_Click on Radiante profiles, just before the window closes, so the caller can
/// read it after the window returns.
/// </summary>
public bool SwitchToFluency{get;private set;}
/// <summary>
/// activeUpscaler holds "fsr", "dlss" or, on RTX profiles, "native". fsrMode and dlssMode keep each
/// provider's last mode, because DlssChoice shows only one provider's list at a time.
/// </summary>
private string activeUpscaler="fsr";private string fsrMode="balanced";private string dlssMode="balanced";
public GraphicsWindow(LauncherService service,Profile profile)
{InitializeComponent();this.service=service;this.profile=profile;ProfileLabel.Text=profile.Title;
RtVisualPanel.Visibility=profile.IsRtx?Visibility.Visible:Visibility.Collapsed;
VisualPresetChoice.ItemsSource=new[]{new Choice("custom","Personalizado · conservar mis ajustes"),new Choice("performance1080","Rendimiento · 1080p · RTX 4050/4060 y RX 7600"),new Choice("performance1440","Rendimiento · 1440p · calidad reducida"),new Choice("balanced1440","Equilibrado · 1440p · RTX 4070 / RX 7700"),new Choice("quality1440","Calidad · 1440p · iluminación completa"),new Choice("ultra","Hiperrealista · materiales, relieve y atmósfera")};
TracingModeChoice.ItemsSource=new[]{new Choice("rt","Ray Tracing (Recomendado)"),new Choice("pt","Path Tracing (Gama alta)")};
PbrTierChoice.ItemsSource=new[]{new Choice("auto","Automático según VRAM GPU"),new Choice("256","Estándar 256px (<= 8 GB)"),new Choice("512","Ultra 512px (12+ GB)")};
// Only the profile with this exact Id gets the resource-pack tier picker. A detected tier of "512"
// is labelled Ultra and any other value Estándar. A blank GPU name shows the fixed default message
// instead of a summary.
if(profile.Id=="26.3-hyper-rtx"){PbrTierPanel.Visibility=GpuSummaryText.Visibility=Visibility.Visible;var g=GpuDetector.DetectPrimary();string rec=g.RecommendedPbrTier=="512"?"Ultra 512px":"Estándar 256px";GpuSummaryText.Text=string.IsNullOrWhiteSpace(g.Name)?"Modo auto: Estándar 256px por defecto.":$"GPU detectada: {g.Summary} → Modo auto selecciona {rec}.";}
// Filled here so the combo has items even if nothing else runs. Load fills it again with the
// stored value.
Fill(WaterReflectionChoice,new[]{100,125,150,200,250,300,400},100);
DlssChoice.ItemsSource=new[]{new Choice("quality","Calidad"),new Choice("balanced","Equilibrado"),new Choice("performance","Rendimiento"),new Choice("dlaa","DLAA · resolución nativa")};
FrameGenChoice.ItemsSource=new[]{new Choice("off","Desactivada"),new Choice("dlss","DLSS · 2x (RTX compatible)"),new Choice("fsr","FSR 3 · 2x (Vulkan)")};
FsrScaleChoice.ItemsSource=new[]{new Choice("0","Según modo FSR"),new Choice("100","100 % · nativa"),new Choice("85","85 % · detalle"),new Choice("75","75 % · suave"),new Choice("67","67 % · calidad")};
OutputChoice.ItemsSource=new[]{new Choice("NATIVE","Nativa · sin segundo reescalado"),new Choice("P1440","Hasta 1440p"),new Choice("P1080","Hasta 1080p"),new Choice("P900","Hasta 900p"),new Choice("P720","Hasta 720p"),new Choice("CUSTOM","Personalizada · ajustar porcentaje en F6")};
Fill(NativeAaSharpnessChoice,new[]{0,10,20,30,40,60,80,100},30);
FsrDetailControls.Visibility=profile.IsAmd?Visibility.Visible:Visibility.Collapsed;
TextureDetailPanel.Visibility=profile.IsDx12?Visibility.Visible:Visibility.Collapsed;
RadianceCacheCheck.Visibility=profile.IsDx12||profile.IsRtx?Visibility.Visible:Visibility.Collapsed;
NvidiaButton.Visibility=profile.IsDx12?Visibility.Visible:Visibility.Collapsed;
PerformanceButton.Visibility=profile.UsesRadiante?Visibility.Visible:Visibility.Collapsed;
TextureDetailChoice.ItemsSource=new[]{new Choice("0","Original"),new Choice("-0.25","Suave · -0,25"),new Choice("-0.5","Moderado · -0,5"),new Choice("-0.75","Alto · -0,75"),new Choice("-1","Intenso · -1"),new Choice("-2","Máximo · -2")};
// AMD profiles reuse DlssChoice for FSR modes, adding "ultra" and "native" and dropping "dlaa".
// Frame generation loses its DLSS option and Reflex is hidden.
if(profile.IsAmd){RendererTitle.Text="AMD FSR 3 · EXPERIMENTAL";RendererDescription.Text="Ray tracing con FSR 3 y reducción de ruido NRD. Requiere una gráfica con trazado de rayos y añade carga gráfica. Frame Gen no acelera la respuesta al picar.";UpscalingLabel.Text="Modo FSR 3";DlssChoice.ItemsSource=new[]{new Choice("quality","Calidad"),new Choice("balanced","Equilibrado"),new Choice("performance","Rendimiento"),new Choice("ultra","Ultra rendimiento"),new Choice("native","AA nativo · sin reescalado")};
FrameGenChoice.ItemsSource=new[]{new Choice("off","Desactivada"),new Choice("fsr","FSR 3 · 2x analítico")};ReflexCheck.Visibility=Visibility.Collapsed;AmdCompatibilityNote.Visibility=Visibility.Visible;BalancedButton.Content="FSR equilibrado";}
// This status is read before Load has run, so activeUpscaler is still its "fsr" default here.
// UpdateRayTracing rewrites Dx12Status once the real provider is known.
if(profile.IsDx12){RendererTitle.Text="DIRECTX 12 · EXPERIMENTAL";RendererDescription.Text="Elige DLSS o FSR dentro de este perfil. El modo normal conserva toda la resolución con suavizado nativo; el trazado de rayos añade iluminación y carga gráfica. La primera carga puede tardar varios minutos.";Dx12UpscalerPanel.Visibility=Visibility.Visible;Dx12UpscalerChoice.ItemsSource=new[]{new Choice("fsr","AMD FSR · DirectX 12"),new Choice("dlss","NVIDIA DLSS · DirectX 12 (RTX)")};AmdCompatibilityNote.Text="FSR selecciona los modelos disponibles para tu gráfica. DLSS se comprueba al abrir el juego y requiere RTX. Frame Gen conserva la integración FSR 3 de Vulkan y se configura por separado.";BalancedButton.Content="Más detalle";Dx12Status.Visibility=Visibility.Visible;Dx12Status.Text=ReadDx12Status();}
CloudsChoice.ItemsSource=new[]{new Choice("off","Desactivadas"),new Choice("vanilla","Normales"),new Choice("volumetric","Volumétricas")};
// The RTX block runs after the AMD and DX12 blocks, so its title, description and button texts win
// if a profile sets more than one flag.
if(profile.IsRtx){VulkanRtPanel.Visibility=UnifiedUpscalerPanel.Visibility=Visibility.Visible;RendererTitle.Text="VULKAN · TRAZADO DE RAYOS";
RendererDescription.Text="Sombras y reflejos trazados, con resolución nativa, DLSS o FSR en el mismo perfil. El filtro NRD completo reduce el ruido de luces y reflejos; el filtro ligero prioriza los FPS.";
UnifiedUpscalerChoice.ItemsSource=new[]{new Choice("native","Resolución nativa · sin reescalado"),new Choice("dlss","NVIDIA DLSS · Vulkan"),new Choice("fsr","AMD FSR · automático (4 / 3.1)")};
UnifiedStatus.Text=UpscalerDiagnostics.Describe(UpscalerDiagnostics.Read(service.Storage,profile));PerformanceButton.Content="RT selectivo · FPS";BalancedButton.Content="Más detalle";}
RtxPanel.Visibility=BackgroundPanel.Visibility=profile.UsesRadiante?Visibility.Visible:Visibility.Collapsed;
OtherProfileNote.Visibility=profile.UsesRadiante?Visibility.Collapsed:Visibility.Visible;
BalancedButton.Visibility=profile.UsesRadiante?Visibility.Visible:Visibility.Collapsed;
// Load runs last because it selects values through SelectedValue and SelectedItem, which only
// match once every ItemsSource above has been assigned.
StableButton.Content=profile.UsesRadiante?"Usar Fluidez Máxima":"Ajustes moderados";Load(GraphicsSettings.Read(service.Storage,profile));}
/// <summary>
/// Builds the label for the chosen native-AA provider and returns the plain text at once when
/// native AA is off. The checks then go in order: report file missing or larger than 32768 bytes,
/// report that reads as null, error recorded, zero frames processed, provider differing from the
/// current selection, and finally success with the frame count.
/// </summary>
private string ReadNativeAaStatus()
{string feature=NativeAaCheck.IsChecked==true?(activeUpscaler=="dlss"?"DLAA":"FSR AA nativo"):"Suavizado nativo desactivado. Se conserva la resolución completa sin el efecto DX12.";
if(NativeAaCheck.IsChecked!=true)return feature;
try{string path=Path.Combine(service.Storage.Game(profile),"radiante","calvitro-dx12","raster-status.json");if(!File.Exists(path)||new FileInfo(path).Length>32768)return feature+" preparado para el modo normal. Se comprobará al abrir un mundo.";var report=JsonFiles.Read<NativeAaReport>(path);if(report==null)return feature+" se comprobará al abrir un mundo.";if(!string.IsNullOrWhiteSpace(report.Error))return "Último registro: el suavizado DX12 se detuvo y el juego continuó con la imagen normal. Consulta el registro del perfil.";if(report.ProcessedFrames==0)return feature+" preparado; todavía no hay fotogramas confirmados del efecto.";if(report.Upscaler!=activeUpscaler)return feature+" seleccionado. El último registro corresponde al otro proveedor; aplica los ajustes y reinicia Minecraft.";return $"Última partida: {feature} por DirectX 12 · {report.ProcessedFrames:N0} fotogramas procesados a resolución completa.";}
catch(Exception ex) when(ex is IOException||ex is JsonException){return feature+" se comprobará en el próximo arranque.";}}
/// <summary>
/// Reads the DX12 status report beside the game directory and ignores a file above 8192 bytes. A
/// report that is active but for the other provider asks for a restart. An active matching one
/// shows provider and scaling type. Initialised without frames gets its own message. Every other
/// case falls to the last message.
/// </summary>
private string ReadDx12Status()
{var path=Path.Combine(service.Storage.Game(profile),"radiante","calvitro-dx12","status.json");
try{if(!File.Exists(path)||new FileInfo(path).Length>8192)return "El proveedor seleccionado se comprobará al abrir un mundo con este perfil.";
// With a null report, usesDlss is false, so reported reads "FSR".
var report=JsonFiles.Read<Dx12Report>(path);var usesDlss=report?.Upscaler=="dlss";var reported=usesDlss?"DLSS":"FSR";
if(report?.Active==true&&report.Upscaler!=activeUpscaler)return (activeUpscaler=="dlss"?"DLSS":"FSR")+" seleccionado en estos ajustes. El último registro corresponde a "+reported+"; aplica los cambios y reinicia Minecraft.";
// DLSS provider names are shown as they stand, while FSR ones get an "FSR " prefix. Ml chooses
// between the AI and analytic wording.
if(report?.Active==true)return $"Último registro: DirectX 12 activo · {(usesDlss?report.Provider:"FSR "+report.Provider)} · {(report.Ml?"escalado con IA":"escalado analítico")}.";
if(report!=null&&report.Provider.Length>0&&report.Frames==0&&string.IsNullOrWhiteSpace(report.Error))return "DirectX 12 inicializado · "+reported+". Todavía no hay fotogramas confirmados de una partida.";
return "Último registro: DX12 no se pudo activar; se utilizó la alternativa Vulkan. Consulta el registro del perfil para ver el motivo.";}
catch(Exception ex) when(ex is IOException||ex is JsonException){return "El estado de DX12 se comprobará en el próximo arranque del juego.";}}
/// <summary>
/// RTX profiles take "native" when NativeRayTracing is set, otherwise the Vulkan upscaler. Every
/// other profile takes Dx12Upscaler, which Collect fixes to "fsr" for non-DX12 profiles. The mode
/// fields are copied first so the Configure calls below can restore them.
/// </summary>
private void Load(GraphicsPreferences p)
{loading=true;fsrMode=p.FsrMode;dlssMode=p.DlssMode;activeUpscaler=profile.IsRtx?(p.NativeRayTracing?"native":p.VulkanUpscaler):p.Dx12Upscaler;
if(profile.IsDx12){Dx12UpscalerChoice.SelectedValue=p.Dx12Upscaler;ConfigureDx12Modes();}
if(profile.IsRtx){UnifiedUpscalerChoice.SelectedValue=activeUpscaler;ConfigureUnifiedModes();}
// Simulation distance is raised to at least 5. A stored 3 becomes 5, which is already in the list,
// so no extra entry appears.
Fill(RenderChoice,new[]{4,6,8,10,12,16,24,32},p.RenderDistance);Fill(SimulationChoice,new[]{5,6,8,10,12,16,24,32},Math.Max(5,p.SimulationDistance));Fill(FpsChoice,new[]{30,60,90,120,144,165,180,200,220,240,260,360,500,1000},p.MaxFps);
// DlssChoice gets the mode matching the active provider. On AMD-only profiles it holds the FSR
// mode, on the rest the DLSS mode.
Fill(BackgroundChoice,new[]{30,60,120,260},p.BackgroundFps);VsyncCheck.IsChecked=p.Vsync;RayTracingCheck.IsChecked=p.RayTracing;NativeAaCheck.IsChecked=p.NativeAaEnabled;Fill(NativeAaSharpnessChoice,new[]{0,10,20,30,40,60,80,100},p.NativeAaSharpness);DlssChoice.SelectedValue=(profile.IsDx12||profile.IsRtx)?(activeUpscaler=="fsr"?p.FsrMode:p.DlssMode):(profile.IsAmd?p.FsrMode:p.DlssMode);FrameGenChoice.SelectedValue=p.FrameGeneration;
// Drops the previous "Personalizada actual" entry, then appends the stored percent as a new one.
// DistinctBy keeps the first entry per value: a stored 85 keeps "85 % · detalle", while a stored
// 90 appears as the custom entry.
FsrScaleChoice.ItemsSource=((Choice[])FsrScaleChoice.ItemsSource).Where(x=>x.Label!="Personalizada actual").Append(new Choice(p.FsrScalePercent.ToString(),"Personalizada actual")).DistinctBy(x=>x.Value).ToArray();FsrScaleChoice.SelectedValue=p.FsrScalePercent.ToString();
Fill(SharpnessChoice,new[]{0,10,20,30,40,50,70,100},p.FsrSharpness);OutputChoice.SelectedValue=p.OutputResolution;
// Invariant "0.##" makes -0.5 read "-0.5", matching the preset values, whatever the system
// culture. A bias such as -0.333 becomes "-0.33" and is shown as the custom entry. Collect parses
// it back with the same culture.
string bias=p.TextureMipBias.ToString("0.##",CultureInfo.InvariantCulture);TextureDetailChoice.ItemsSource=((Choice[])TextureDetailChoice.ItemsSource).Where(x=>x.Label!="Personalizado actual").Append(new Choice(bias,"Personalizado actual")).DistinctBy(x=>x.Value).ToArray();TextureDetailChoice.SelectedValue=bias;
// This call runs while loading is still true, before the lighting controls are filled. The end of
// Load repeats it once every control has its final value.
ReflexCheck.IsChecked=p.Reflex;UpdateRayTracing();
Fill(BouncesChoice,new[]{1,2,3,4,6,8},p.LightBounces);RadianceCacheCheck.IsChecked=p.RadianceCache;CachedLightingCheck.IsChecked=p.CachedLighting;RayReorderingCheck.IsChecked=p.RayReordering;
FogCheck.IsChecked=p.VolumetricFog;CloudsChoice.SelectedValue=p.Clouds;NativeRayTracingCheck.IsChecked=p.NativeRayTracing;SelectiveRtCheck.IsChecked=p.SelectiveRayTracing;LightTemporalCheck.IsChecked=p.LightTemporalFilter;PlayerReflectionsCheck.IsChecked=p.PlayerReflections;ClearWaterCheck.IsChecked=p.ClearWater;
VisualPresetChoice.SelectedValue=p.VisualPreset;TracingModeChoice.SelectedValue=p.PathTracing?"pt":"rt";PbrTierChoice.SelectedValue=p.ResourcePackTier;Fill(ReflectionDistanceChoice,new[]{32,64,96,128,160,192,256},p.ReflectionDistance);
Fill(WaterReflectionChoice,new[]{100,125,150,200,250,300,400},p.WaterReflection);Fill(DayBrightnessChoice,new[]{0,10,25,35,50,65,80,100,150,200},p.DayBrightness);
Fill(FoliageMotionChoice,new[]{0,25,45,65,100},p.FoliageMotion);ConnectedGlassCheck.IsChecked=p.ConnectedGlass;WorldGlassReflectionsCheck.IsChecked=p.WorldGlassReflections;
MaterialReliefCheck.IsChecked=p.MaterialRelief;
// Clearing loading before the final UpdateRayTracing lets visibility and enabled states reflect
// every control's final value.
loading=false;UpdateRayTracing();}
/// <summary>
/// Only acts on RTX profiles after loading. Path tracing keeps bounces at least 2 (current 1 gives
/// 2, current 4 stays 4), while ray tracing forces 1. Both modes force selective tracing and the
/// temporal filter on and the radiance cache off. Load sets TracingModeChoice again while loading
/// is true, so this handler does not re-enter.
/// </summary>
private void TracingMode_Changed(object sender,SelectionChangedEventArgs e)
{if(loading||profile?.IsRtx!=true||TracingModeChoice.SelectedValue is not string mode)return;bool pathTracing=mode=="pt";
var p=Collect()with{PathTracing=pathTracing,SelectiveRayTracing=true,LightTemporalFilter=true,RadianceCache=false,LightBounces=pathTracing?Math.Max(2,Collect().LightBounces):1};
Load(p);ResultText.Text=pathTracing?"Path Tracing seleccionado (gama alta · iluminación global completa). Pulsa Aplicar ajustes.":"Ray Tracing optimizado Vulkan seleccionado (recomendado · máximo rendimiento). Pulsa Aplicar ajustes.";}
/// <summary>
/// Swaps DlssChoice between the DLSS list (with DLAA) and the FSR list (with ultra and native),
/// then reselects that provider's remembered mode. A remembered mode missing from the new list
/// leaves nothing selected, and Collect then falls back to the field.
/// </summary>
private void ConfigureDx12Modes()
{bool dlss=activeUpscaler=="dlss";UpscalingLabel.Text=dlss?"Modo DLSS · DirectX 12":"Modo FSR · DirectX 12";
DlssChoice.ItemsSource=dlss?new[]{new Choice("quality","Calidad"),new Choice("balanced","Equilibrado"),new Choice("performance","Rendimiento"),new Choice("dlaa","DLAA · resolución nativa")}:new[]{new Choice("quality","Calidad"),new Choice("balanced","Equilibrado"),new Choice("performance","Rendimiento"),new Choice("ultra","Ultra rendimiento"),new Choice("native","AA nativo · sin reescalado")};
DlssChoice.SelectedValue=dlss?dlssMode:fsrMode;}
/// <summary>
/// Applies the named preset from RtVisuals to the current preferences and reloads. Any exception is
/// shown in ResultText instead of the preset being applied.
/// </summary>
private void VisualPreset_Changed(object sender,SelectionChangedEventArgs e){if(loading||profile?.IsRtx!=true||VisualPresetChoice.SelectedValue is not string preset)return;try{Load(RtVisuals.Preset(Collect(),preset));ResultText.Text="Calidad preparada. Revisa la tecnología de imagen, aplica los ajustes y reinicia Minecraft.";}catch(Exception ex){ResultText.Text=ex.Message;}}
/// <summary>
/// Same swap as the DX12 version, but the FSR list starts with native AA and DLSS offers "DLAA ·
/// 100 %".
/// </summary>
private void ConfigureUnifiedModes()
{bool fsr=activeUpscaler=="fsr";UpscalingLabel.Text=fsr?"Calidad FSR":"Calidad DLSS";
DlssChoice.ItemsSource=fsr?new[]{new Choice("native","AA nativo · 100 %"),new Choice("quality","Calidad"),new Choice("balanced","Equilibrado"),new Choice("performance","Rendimiento"),new Choice("ultra","Ultra rendimiento")}:new[]{new Choice("quality","Calidad"),new Choice("balanced","Equilibrado"),new Choice("performance","Rendimiento"),new Choice("dlaa","DLAA · 100 %")};
DlssChoice.SelectedValue=fsr?fsrMode:dlssMode;}
/// <summary>
/// The mode shown in DlssChoice is saved to the outgoing provider's field before the list is
/// replaced, otherwise that choice would be lost. "native" has no mode to save.
/// NativeRayTracingCheck is kept in step so Collect reports native only when that provider is
/// selected.
/// </summary>
private void UnifiedUpscaler_Changed(object sender,SelectionChangedEventArgs e){if(loading||profile?.IsRtx!=true)return;var mode=DlssChoice.SelectedValue as string;if(mode is not null){if(activeUpscaler=="dlss")dlssMode=mode;else if(activeUpscaler=="fsr")fsrMode=mode;}activeUpscaler=(string?)UnifiedUpscalerChoice.SelectedValue??"native";NativeRayTracingCheck.IsChecked=activeUpscaler=="native";ConfigureUnifiedModes();UpdateRayTracing();ResultText.Text="Selección preparada. Aplica los ajustes y reinicia Minecraft. F6 permite cambiar de tecnología dentro del juego.";}
private void CopyUnifiedDiagnostic_Click(object sender,RoutedEventArgs e){try{Clipboard.SetText(UpscalerDiagnostics.Export(service.Storage,profile));ResultText.Text="Diagnóstico copiado: selección, proveedor FSR real, versión y fotogramas procesados.";}catch(Exception ex){ResultText.Text=ex.Message;}}
/// <summary>
/// As in the unified handler, except any provider other than "dlss" saves into fsrMode, and a null
/// selection means "fsr".
/// </summary>
private void Dx12Upscaler_Changed(object sender,SelectionChangedEventArgs e){if(loading||profile?.IsDx12!=true)return;var mode=DlssChoice.SelectedValue as string;if(mode is not null){if(activeUpscaler=="dlss")dlssMode=mode;else fsrMode=mode;}activeUpscaler=(string?)Dx12UpscalerChoice.SelectedValue??"fsr";ConfigureDx12Modes();UpdateRayTracing();ResultText.Text="Selección preparada. Pulsa Aplicar ajustes y reinicia Minecraft para cambiar de tecnología.";}
/// <summary>
/// Appends the selected value, removes duplicates and sorts, so a stored value is always
/// selectable. A stored render distance of 20 adds 20 between 16 and 24.
/// </summary>
private static void Fill(ComboBox box,int[] values,int selected){box.ItemsSource=values.Append(selected).Distinct().Order().ToArray();box.SelectedItem=selected;}
private void RayTracing_Changed(object sender,RoutedEventArgs e){UpdateRayTracing();}
private void NativeAa_Changed(object sender,RoutedEventArgs e){UpdateRayTracing();}
private void NativeRt_Changed(object sender,RoutedEventArgs e){UpdateRayTracing();}
/// <summary>
/// Turning selective tracing on forces one bounce. Turning it off raises one bounce or fewer to 4
/// and leaves higher counts (e.g. 3) unchanged.
/// </summary>
private void SelectiveRt_Changed(object sender,RoutedEventArgs e){if(loading||profile?.IsRtx!=true||BouncesChoice?.SelectedItem is not int currentBounces)return;if(SelectiveRtCheck.IsChecked==true){BouncesChoice.SelectedItem=1;return;}if(currentBounces<=1)BouncesChoice.SelectedItem=4;}
/// <summary>
/// The null check covers change events raised while the XAML is still building controls. On DX12
/// profiles, clearing the radiance cache also clears cached lighting, which UpdateRayTracing then
/// disables.
/// </summary>
private void RadianceCache_Changed(object sender,RoutedEventArgs e){if(CachedLightingCheck==null)return;if(profile?.IsDx12==true&&RadianceCacheCheck.IsChecked==false)CachedLightingCheck.IsChecked=false;UpdateRayTracing();}
/// <summary>
/// Every check runs through a null test because it can be reached from change events while controls
/// are still being created. Most panels follow RayTracingCheck, but the native-AA panel shows only
/// on DX12 profiles with tracing off. FSR detail shows for AMD without DX12, for AMD DX12 with FSR
/// active, or for RTX with FSR active. DlssChoice on RTX is disabled for "native". Cached lighting
/// on DX12 or RTX profiles also needs the radiance cache checked.
/// </summary>
private void UpdateRayTracing()
{if(RtxControls==null||FrameGenChoice==null)return;bool enabled=RayTracingCheck.IsChecked==true;var visible=enabled?Visibility.Visible:Visibility.Collapsed;RtxControls.Visibility=visible;if(OutputPanel!=null)OutputPanel.Visibility=visible;if(TextureDetailPanel!=null)TextureDetailPanel.Visibility=enabled&&(profile?.IsDx12==true)?Visibility.Visible:Visibility.Collapsed;if(FsrDetailControls!=null)FsrDetailControls.Visibility=enabled&&(((profile?.IsAmd==true&&(profile.IsDx12==false||activeUpscaler=="fsr"))||((profile?.IsRtx==true)&&(activeUpscaler=="fsr"))))?Visibility.Visible:Visibility.Collapsed;if(LightingControls!=null)LightingControls.Visibility=visible;if(FogCheck!=null)FogCheck.Visibility=visible;if(CachedLightingCheck!=null)CachedLightingCheck.Visibility=visible;if(RayReorderingCheck!=null)RayReorderingCheck.Visibility=visible;if(RadianceCacheCheck!=null)RadianceCacheCheck.Visibility=enabled&&((profile?.IsDx12==true)||(profile?.IsRtx==true))?Visibility.Visible:Visibility.Collapsed;if(ReflexCheck!=null)ReflexCheck.Visibility=enabled&&profile?.IsAmd!=true?Visibility.Visible:Visibility.Collapsed;if(AmdCompatibilityNote!=null)AmdCompatibilityNote.Visibility=enabled&&(profile?.IsAmd==true)?Visibility.Visible:Visibility.Collapsed;if(NativeAaPanel!=null)NativeAaPanel.Visibility=(profile?.IsDx12==true)&&!enabled?Visibility.Visible:Visibility.Collapsed;if(NativeAaSharpnessChoice!=null)NativeAaSharpnessChoice.IsEnabled=!enabled&&NativeAaCheck?.IsChecked==true;if(OutputChoice!=null&&(profile?.IsDx12==true))OutputChoice.IsEnabled=enabled;RtxControls.IsEnabled=enabled;if(VulkanRtPanel!=null)VulkanRtPanel.IsEnabled=enabled;if(DlssChoice!=null&&(profile?.IsRtx==true))DlssChoice.IsEnabled=enabled&&activeUpscaler!="native";if(FsrDetailControls!=null)FsrDetailControls.IsEnabled=enabled&&(profile?.IsDx12!=true||activeUpscaler=="fsr");if(TextureDetailPanel!=null)TextureDetailPanel.IsEnabled=enabled;if(LightingControls!=null)LightingControls.IsEnabled=enabled;if(FogCheck!=null)FogCheck.IsEnabled=enabled;if(RadianceCacheCheck!=null)RadianceCacheCheck.IsEnabled=enabled;if(CachedLightingCheck!=null)CachedLightingCheck.IsEnabled=enabled&&(!((profile?.IsDx12==true)||(profile?.IsRtx==true))||RadianceCacheCheck?.IsChecked!=false);if(RayReorderingCheck!=null)RayReorderingCheck.IsEnabled=enabled;
// With tracing on, DX12 profiles show the provider status. With tracing off they show the
// native-AA status.
if(profile?.IsDx12==true&&Dx12Status!=null)Dx12Status.Text=enabled?ReadDx12Status():ReadNativeAaStatus();
// Turning tracing off forces frame generation off. Because Load calls this too, a stored
// FrameGeneration is overridden whenever RayTracing loads as false.
if(!enabled)FrameGenChoice.SelectedValue="off";}
/// <summary>
/// Radiante profiles do not load a preset here. They flag the switch and close. Other profiles get
/// a fresh GraphicsPreferences, so fields not set keep its defaults, with 500 FPS on turbo profiles
/// and 120 otherwise.
/// </summary>
private void Stable_Click(object sender,RoutedEventArgs e){
if(profile.UsesRadiante){SwitchToFluency=true;Close();return;}
Load(new GraphicsPreferences{RayTracing=false,FrameGeneration="off",RenderDistance=8,SimulationDistance=5,MaxFps=profile.IsTurbo?500:120,Vsync=false});ResultText.Text="Ajustes moderados seleccionados. Pulsa Aplicar ajustes para guardarlos.";}
/// <summary>
/// RTX profiles keep their current preferences and provider, switch to full tracing with quality
/// modes, native output and at least 4 bounces, then return. DX12 profiles with tracing off get
/// native AA at sharpness 40 and return. DX12 with tracing on and all other profiles fall through
/// to the fresh preset below.
/// </summary>
private void Balanced_Click(object sender,RoutedEventArgs e)
{if(profile.IsRtx){var current=Collect();Load(current with{RayTracing=true,DlssMode="quality",FsrMode="quality",FsrScalePercent=0,FrameGeneration="off",OutputResolution="NATIVE",SelectiveRayTracing=false,LightTemporalFilter=false,LightBounces=Math.Max(4,current.LightBounces)});ResultText.Text="Más detalle seleccionado: trazado completo y filtro NRD, conservando la tecnología de imagen elegida. Pulsa Aplicar ajustes.";return;}
if(profile.IsDx12){if(RayTracingCheck.IsChecked!=true){Load(Collect()with{NativeAaEnabled=true,NativeAaSharpness=40,OutputResolution="NATIVE",FrameGeneration="off"});ResultText.Text="Nitidez 40 seleccionada a resolución completa. Pulsa Aplicar ajustes.";return;}}
// Dx12Upscaler keeps the current provider. DX12 gets quality modes, 85 % scale, -0.5 mip bias and
// 260 FPS. Others get balanced modes, scale 0, no bias and 120 FPS.
Load(new GraphicsPreferences{RayTracing=true,Dx12Upscaler=activeUpscaler,DlssMode=profile.IsDx12?"quality":"balanced",FsrMode=profile.IsDx12?"quality":"balanced",FsrScalePercent=profile.IsDx12?85:0,FsrSharpness=20,TextureMipBias=profile.IsDx12?-0.5:0,OutputResolution="NATIVE",FrameGeneration="off",RenderDistance=8,SimulationDistance=5,MaxFps=profile.IsDx12?260:120,LightBounces=2,Vsync=false});
ResultText.Text=profile.IsDx12?(activeUpscaler=="dlss"?"DLSS Calidad seleccionado, salida nativa. DLAA conserva toda la resolución y añade carga gráfica. Pulsa Aplicar ajustes.":"Más detalle seleccionado: escala 85 %, salida nativa y nitidez 20. Este modo añade carga gráfica y puede reducir los FPS. Pulsa Aplicar ajustes."):((profile.IsAmd?"FSR":"RTX")+" equilibrado seleccionado. Pulsa Aplicar ajustes.");}
/// <summary>
/// RTX and DX12 profiles derive their performance preset from the current preferences through
/// GraphicsSettings. Other Radiante profiles get a fresh preset without tracing at 220 FPS.
/// </summary>
private void Performance_Click(object sender,RoutedEventArgs e)
{if(profile.IsRtx){Load(GraphicsSettings.NativeVulkanPerformance(profile,Collect()));ResultText.Text="RT selectivo, resolución nativa y agua natural seleccionados. DLSS y Frame Gen quedan desactivados. Pulsa Aplicar ajustes.";return;}
Load(profile.IsDx12?GraphicsSettings.NativePerformance(profile,Collect()):new GraphicsPreferences{RayTracing=false,FrameGeneration="off",RenderDistance=8,SimulationDistance=5,MaxFps=220,OutputResolution="NATIVE",Vsync=false});
ResultText.Text="Modo normal seleccionado: suavizado nativo a resolución completa, sin trazado ni Frame Gen. Prioriza los FPS reales. Pulsa Aplicar ajustes.";}
/// <summary>
/// The message depends on whether the optimised result keeps ray tracing. Exceptions are shown
/// instead of loaded.
/// </summary>
private void Nvidia_Click(object sender,RoutedEventArgs e){try{var optimized=GraphicsSettings.OptimizeForNvidia(profile,Collect());Load(optimized);ResultText.Text=optimized.RayTracing?"DLSS seleccionado conservando tu calidad y los rebotes. Se ajusta la caché para reducir trabajo y memoria. Pulsa Aplicar ajustes.":"DLSS seleccionado conservando el suavizado nativo, la nitidez y tus preferencias de trazado. Pulsa Aplicar ajustes.";}catch(Exception ex){ResultText.Text=ex.Message;}}
/// <summary>
/// The mode in DlssChoice goes to the active provider's field, and the other provider keeps its
/// remembered value. AMD-only profiles treat the combo as the FSR mode with DLSS fixed at
/// "balanced", and the remaining profiles the reverse. Flag-gated fields are forced off when the
/// profile lacks the flag: ray tracing and frame generation need UsesRadiante, and Reflex is off on
/// AMD. An unparsable scale gives 0 and an unparsable mip bias gives 0. Optional combos fall back
/// to fixed defaults such as 30 sharpness and 160 reflection distance.
/// </summary>
private GraphicsPreferences Collect()=>new()
{RenderDistance=(int)RenderChoice.SelectedItem,SimulationDistance=(int)SimulationChoice.SelectedItem,MaxFps=(int)FpsChoice.SelectedItem,BackgroundFps=(int)BackgroundChoice.SelectedItem,Vsync=VsyncCheck.IsChecked==true,
RayTracing=profile.UsesRadiante&&RayTracingCheck.IsChecked==true,Dx12Upscaler=profile.IsDx12?activeUpscaler:"fsr",NativeRayTracing=profile.IsRtx&&NativeRayTracingCheck.IsChecked==true,VulkanUpscaler=profile.IsRtx?activeUpscaler:"dlss",SelectiveRayTracing=profile.IsRtx&&SelectiveRtCheck.IsChecked==true,
LightTemporalFilter=LightTemporalCheck.IsChecked==true,PlayerReflections=PlayerReflectionsCheck.IsChecked==true,ClearWater=profile.IsRtx&&ClearWaterCheck.IsChecked==true,NativeAaEnabled=NativeAaCheck.IsChecked==true,NativeAaSharpness=(int?)NativeAaSharpnessChoice.SelectedItem??30,DlssMode=profile.IsDx12||profile.IsRtx?(activeUpscaler=="dlss"?((string?)DlssChoice.SelectedValue??dlssMode):dlssMode):(profile.IsAmd?"balanced":((string?)DlssChoice.SelectedValue??"balanced")),FsrMode=profile.IsDx12||profile.IsRtx?(activeUpscaler=="fsr"?((string?)DlssChoice.SelectedValue??fsrMode):fsrMode):(profile.IsAmd?((string?)DlssChoice.SelectedValue??"balanced"):"balanced"),FsrScalePercent=int.TryParse((string?)FsrScaleChoice.SelectedValue,out var scale)?scale:0,
FsrSharpness=(int)SharpnessChoice.SelectedItem,OutputResolution=(string?)OutputChoice.SelectedValue??"NATIVE",FrameGeneration=profile.UsesRadiante?((string?)FrameGenChoice.SelectedValue??"off"):"off",Reflex=!profile.IsAmd&&ReflexCheck.IsChecked==true,LightBounces=(int)BouncesChoice.SelectedItem,VolumetricFog=FogCheck.IsChecked==true,Clouds=(string?)CloudsChoice.SelectedValue??"vanilla",CachedLighting=CachedLightingCheck.IsChecked==true,RadianceCache=RadianceCacheCheck.IsChecked==true,RayReordering=RayReorderingCheck.IsChecked==true,TextureMipBias=double.TryParse((string?)TextureDetailChoice.SelectedValue,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var bias)?bias:0,VisualPreset=(string?)VisualPresetChoice.SelectedValue??"custom",PathTracing=(string?)TracingModeChoice.SelectedValue=="pt",ResourcePackTier=(string?)PbrTierChoice.SelectedValue??"auto",ReflectionDistance=(int?)ReflectionDistanceChoice.SelectedItem??160,FoliageMotion=(int?)FoliageMotionChoice.SelectedItem??45,ConnectedGlass=ConnectedGlassCheck.IsChecked==true,WorldGlassReflections=WorldGlassReflectionsCheck.IsChecked==true,MaterialRelief=MaterialReliefCheck.IsChecked==true,WaterReflection=(int?)WaterReflectionChoice.SelectedItem??100,DayBrightness=(int?)DayBrightnessChoice.SelectedItem??50};
/// <summary>
/// Saves through the service and shows any exception message instead of a success note.
/// </summary>
private void Apply_Click(object sender,RoutedEventArgs e){try{service.ApplyGraphics(profile,Collect());ResultText.Text="Ajustes guardados para el próximo arranque. Se ha conservado una copia en la carpeta backups/graphics.";}catch(Exception ex){ResultText.Text=ex.Message;}}
private void Close_Click(object sender,RoutedEventArgs e)=>Close();
/// <summary>
/// Value is the string stored in preferences and matched by SelectedValue. Label is the user-facing
/// text, which Load also uses to find its custom entries.
/// </summary>
private sealed record Choice(string Value,string Label);
/// <summary>
/// Shape of the DX12 status report. The defaults give an empty provider and "fsr" when keys are
/// absent, so the Provider.Length check in ReadDx12Status has a string to test.
/// </summary>
private sealed class Dx12Report{public bool Active{get;set;}public ulong Frames{get;set;}public bool Ml{get;set;}public string Provider{get;set;}="";public string Upscaler{get;set;}="fsr";public string Error{get;set;}="";}
/// <summary>
/// Shape of the native-AA report read by ReadNativeAaStatus, with empty-string defaults for missing
/// text keys.
/// </summary>
private sealed class NativeAaReport{public bool Active{get;set;}public ulong ProcessedFrames{get;set;}public string Upscaler{get;set;}="";public string Error{get;set;}="";}
}
