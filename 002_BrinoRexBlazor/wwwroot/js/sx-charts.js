// Hands the chart options that SxChart and SxChartBase build to ECharts (npm `echarts`, with the
// `echarts-wordcloud` and `echarts-liquidfill` series), loaded once from the library's lib/ folder.
let loading;

function loadScript(name) {
    return new Promise((resolve, reject) => {
        const script = document.createElement('script');
        script.src = new URL(`../lib/${name}`, import.meta.url).href;
        script.onload = resolve;
        script.onerror = () => reject(new Error(`Could not load ${name}`));
        document.head.appendChild(script);
    });
}

function loadECharts() {
    loading ??= loadScript('echarts.min.js')
        .then(() => Promise.all(['echarts-wordcloud.min.js', 'echarts-liquidfill.min.js'].map(loadScript)))
        .then(() => window.echarts);
    return loading;
}

export async function renderChart(container, optionJson, theme) {
    if (!container) return;
    const echarts = await loadECharts();
    const { geoJson, ...options } = typeof optionJson === 'string' ? JSON.parse(optionJson || '{}') : (optionJson || {});
    if (geoJson) echarts.registerMap(options.series[0].map, geoJson);
    let chart = echarts.getInstanceByDom(container);
    if (chart && container.dataset.sxChartTheme !== (theme || '')) { chart.dispose(); chart = null; }
    if (!chart) {
        chart = echarts.init(container, theme || null);
        container.dataset.sxChartTheme = theme || '';
    }
    chart.setOption(options, true);
}

export function disposeChart(container) {
    const chart = container && window.echarts && window.echarts.getInstanceByDom(container);
    if (chart) chart.dispose();
}
