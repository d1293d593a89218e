<?php // Stand-in of the project website's catalog API: a fixed sample catalog for running the launcher on this machine.
header('Content-Type: application/json; charset=utf-8');
echo json_encode([
    'version' => 1,
    'settings' => [
        'name' => 'Criminal County',
        'tagline' => 'MTA Role Play',
        'description' => 'Создай персонажа, выбери сервер и начни свою историю в Criminal County.',
        // Only an HTTPS logo is shown, so none is published by this HTTP stand-in.
        'logo_url' => '',
        'launcher_url' => '',
        'gta_url' => 'https://www.rockstargames.com/games/sanandreas',
        'gta_sha256' => '',
        'mta_url' => 'https://multitheftauto.com/',
        'game_available' => false,
        'game_sha256' => '',
    ],
    'servers' => [
        ['id' => 1, 'name' => 'Criminal County #1', 'host' => '127.0.0.1', 'port' => 22003],
        ['id' => 2, 'name' => 'Criminal County #2 (IPv6)', 'host' => '::1', 'port' => 22013],
    ],
    'news' => [
        ['id' => 2, 'title' => 'Открытие сервера', 'body' => 'Сервер открыт для всех игроков.',
            'url' => 'https://multitheftauto.com/', 'created_at' => '2026-12-01 18:00:00'],
        ['id' => 1, 'title' => 'Тестовый период', 'body' => 'Идёт закрытый тест.', 'url' => null,
            'created_at' => '2026-11-20 12:00:00'],
    ],
    'links' => [
        ['label' => 'Сайт MTA', 'url' => 'https://multitheftauto.com/'],
        ['label' => 'Вики MTA', 'url' => 'https://wiki.multitheftauto.com/'],
    ],
], JSON_UNESCAPED_UNICODE | JSON_UNESCAPED_SLASHES);
